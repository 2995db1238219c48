/*
 * Holds the presence-hold switch and its idle reset interval, off and 60 seconds by default.
 * DefaultSettings builds a new instance on every read, and Clone copies both values into a new
 * object.
 */
namespace ServiceLibrary.Implementation.Settings
{
    public class PresenceHoldSettings
    {
        public bool Enabled { get; set; }
        public int IdleResetAfterSeconds { get; set; } = 60;

        public static PresenceHoldSettings DefaultSettings => new PresenceHoldSettings();

        public PresenceHoldSettings Clone()
        {
            return new PresenceHoldSettings()
            {
                Enabled = this.Enabled,
                IdleResetAfterSeconds = this.IdleResetAfterSeconds
            };
        }
    }
}
