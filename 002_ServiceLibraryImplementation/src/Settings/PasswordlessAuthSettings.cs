/*
 * Stores a list of passwordless authentication pairings as a versioned settings object derived
 * from BaseSettings. Each pair record holds the VscName, VscInstanceId, mobile device, user,
 * domain and CspName strings plus a one-character OfflineId. Both settings properties carry the
 * Setting attribute. Clone goes through the copy constructor, which copies the version and each
 * pair through the pair's own Clone, so the copy shares no mutable record with the source.
 */
using SolriRio.Common.Settings;
using System;
using System.Linq;

namespace ServiceLibrary.Implementation.Settings
{
    internal class PasswordlessAuthPairSettings
    {
        public required string Id { get; set; }
        public required string VscName { get; set; }
        public required string VscInstanceId { get; set; }
        public required string MobileDeviceName { get; set; }
        public required string MobileDeviceId { get; set; }
        public required string UserName { get; set; }
        public required string DomainName { get; set; }
        public required string CspName { get; set; }
        public required char OfflineId { get; set; }

        /// <summary>
        /// Strings are immutable and OfflineId is a char, so copying the members yields a record
        /// independent of the source.
        /// </summary>
        public PasswordlessAuthPairSettings Clone()
        {
            return new PasswordlessAuthPairSettings()
            {
                Id = Id,
                VscName = VscName,
                VscInstanceId = VscInstanceId,
                MobileDeviceName = MobileDeviceName,
                MobileDeviceId = MobileDeviceId,
                UserName = UserName,
                DomainName = DomainName,
                CspName = CspName,
                OfflineId = OfflineId,
            };
        }
    }

    internal class PasswordlessAuthSettings : BaseSettings
    {
        [Setting]
        public Version SettingsVersion { get; }
        [Setting]
        public PasswordlessAuthPairSettings[] PasswordlessAuthPairSettings { get; set; }

        public PasswordlessAuthSettings()
        {
            this.SettingsVersion = new Version(1, 1);
            // An empty array instead of null lets callers enumerate the pairs without a null
            // check.
            this.PasswordlessAuthPairSettings = Array.Empty<PasswordlessAuthPairSettings>();
        }

        public PasswordlessAuthSettings(PasswordlessAuthSettings copy)
        {
            // A null source yields the same state as the parameterless constructor.
            if (copy is null)
            {
                this.SettingsVersion = new Version(1, 1);
                this.PasswordlessAuthPairSettings = Array.Empty<PasswordlessAuthPairSettings>();
            }
            else
            {
                // Version is a reference type, so it is cloned rather than shared.
                this.SettingsVersion = (Version)copy.SettingsVersion.Clone();
                // Each pair goes through PasswordlessAuthPairSettings.Clone, so the new array
                // holds new records; the source array must be non-null, or Select throws.
                this.PasswordlessAuthPairSettings = copy.PasswordlessAuthPairSettings
                    .Select((s) => s.Clone())
                    .ToArray();
            }
        }

        public override object Clone()
        {
            return new PasswordlessAuthSettings(this);
        }
    }
}
