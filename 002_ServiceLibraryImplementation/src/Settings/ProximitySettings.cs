/*
 * Wraps the hardware vault proximity values and the presence-hold values in a versioned settings
 * object derived from BaseSettings. The copy constructor, which Clone uses, clones each nested
 * object, so edits to a copy never reach the source.
 */
using SolriRio.Common.Settings;
using System;

namespace ServiceLibrary.Implementation.Settings
{
    public class ProximitySettings : BaseSettings
    {

        [Setting]
        public Version SettingsVersion { get; }
        [Setting]
        public HwVaultProximitySettings Proximity { get; set; }

        private PresenceHoldSettings _presenceHold = PresenceHoldSettings.DefaultSettings;
        [Setting]
        public PresenceHoldSettings PresenceHold
        {
            get => _presenceHold;
            // Assigning null falls back to a fresh default, so PresenceHold is never null; the
            // copy constructor relies on this when it calls Clone.
            set => _presenceHold = value ?? PresenceHoldSettings.DefaultSettings;
        }

        public ProximitySettings()
        {
            this.SettingsVersion = new Version(1, 0);
            this.Proximity = HwVaultProximitySettings.DefaultSettings;
        }

        public ProximitySettings(ProximitySettings copy)
        {
            // A null source gives version 1.0 and default proximity values, while PresenceHold
            // keeps its field initializer default.
            if (copy is null)
            {
                this.SettingsVersion = new Version(1, 0);
                this.Proximity = HwVaultProximitySettings.DefaultSettings;
            }
            else
            {
                this.SettingsVersion = (Version)copy.SettingsVersion.Clone();
                this.Proximity = copy.Proximity.Clone();
                this.PresenceHold = copy.PresenceHold.Clone();
            }
        }

        public override object Clone()
        {
            return new ProximitySettings(this);
        }
    }
}
