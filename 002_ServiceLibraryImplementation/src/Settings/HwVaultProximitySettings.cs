/*
 * Holds the hardware vault's proximity lock and unlock thresholds, the lock delay and two switches
 * that turn each feature on. DefaultSettings and Clone both build new objects, so a caller can
 * change the result without touching the source.
 */
namespace ServiceLibrary.Implementation.Settings
{
    public class HwVaultProximitySettings
    {
        public int LockProximity { get; set; }
        public int LockDelay { get; set; }
        public int UnlockProximity { get; set; }

        public bool EnabledLockByProximity { get; set; }
        public bool EnabledUnlockByProximity { get; set; }

        /// <summary>
        /// Returns a new object on every read, so changing the result never changes later defaults:
        /// lock at 500, unlock at 150, no delay, both features off.
        /// </summary>
        public static HwVaultProximitySettings DefaultSettings
        {
            get
            {
                return new HwVaultProximitySettings()
                {
                    LockProximity = 500,
                    LockDelay = 0,
                    UnlockProximity = 150,
                    EnabledLockByProximity = false,
                    EnabledUnlockByProximity = false
                };
            }
        }

        /// <summary>
        /// All five members are value types, so this member-by-member copy is fully independent of
        /// the source.
        /// </summary>
        public HwVaultProximitySettings Clone()
        {
            return new HwVaultProximitySettings()
            {
                LockProximity = this.LockProximity,
                LockDelay = this.LockDelay,
                UnlockProximity = this.UnlockProximity,
                EnabledLockByProximity = this.EnabledLockByProximity,
                EnabledUnlockByProximity = this.EnabledUnlockByProximity
            };
        }
    }
}
