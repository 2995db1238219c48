/*
 * Versioned service settings for update checks, the proximity lock distance and delay, an RSSI
 * silence timeout and an RSSI log file switch, marked serializable and derived from BaseSettings.
 * Clone goes through the copy constructor, which copies every value and clones the version.
 */
using SolriRio.Common.Settings;
using System;

namespace ServiceLibrary.Implementation.Settings
{
    [Serializable]
    public class ServiceSettings : BaseSettings
    {
        [Setting]
        public Version SettingsVersion { get; }

        [Setting]
        public bool AutomaticallyCheckForUpdates { get; set; }

        [Setting]
        public int ProximityLockDistance { get; set; }

        [Setting]
        public int LockDelay { get; set; }
        [Setting]
        public int RssiSilenceLockSeconds { get; set; }

        [Setting]
        public bool IsTurnedOnRssiLogFile { get; set; }

        public ServiceSettings()
        {
            SettingsVersion = new Version(1, 5);
            AutomaticallyCheckForUpdates = true;
            ProximityLockDistance = 10;
            LockDelay = 3;
            RssiSilenceLockSeconds = 60;
            IsTurnedOnRssiLogFile = false;
        }

        public ServiceSettings(ServiceSettings copy)
        {
            // A null source sets only version 1.5, LockDelay 3 and RssiSilenceLockSeconds 60.
            // Unlike with the parameterless constructor, AutomaticallyCheckForUpdates stays false
            // and ProximityLockDistance stays 0.
            if (copy == null)
            {
                SettingsVersion = new Version(1, 5);
                LockDelay = 3;
                RssiSilenceLockSeconds = 60;
                return;
            }

            // Version is a reference type, so it is cloned; the other members are value types
            // copied directly.
            SettingsVersion = (Version)copy.SettingsVersion.Clone();
            AutomaticallyCheckForUpdates = copy.AutomaticallyCheckForUpdates;
            ProximityLockDistance = copy.ProximityLockDistance;
            LockDelay = copy.LockDelay;
            RssiSilenceLockSeconds = copy.RssiSilenceLockSeconds;
            IsTurnedOnRssiLogFile = copy.IsTurnedOnRssiLogFile;
        }

        public override object Clone()
        {
            return new ServiceSettings(this);
        }
    }
}
