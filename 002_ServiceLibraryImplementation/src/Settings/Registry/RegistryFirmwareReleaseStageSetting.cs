using SolriRio.Common;
using SolriRio.Common.HwVault;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;

namespace ServiceLibrary.Implementation.Settings.Registry
{
    internal static class RegistryFirmwareReleaseStageSetting
    {
        public const FirmwareReleaseStage Default = FirmwareReleaseStage.Stable;

        /// <summary>
        /// Opens the root key for writing, creating it only if opening returns null. The default is
        /// then written only when the value is missing. Any exception is logged and not rethrown.
        /// </summary>
        public static void EnsureDefaultValue(ILogger log)
        {
            try
            {
                RegistryKey rootKey = RegistryUtils.ApplicationRegistryRoot.GetRootRegistryKey(writable: true)
                    ?? RegistryUtils.ApplicationRegistryRoot.CreateRootRegistryKey();

                if (rootKey is null)
                {
                    log.LogWarning("Root registry key {RootKeyPath} is unavailable; {Value} was not seeded.",
                        RegistryUtils.ApplicationRegistryRoot.RootKeyPath, khclConstants.RegistryKey_FirmwareReleaseStage);
                    return;
                }

                if (!ShouldSeed(rootKey.GetValue(khclConstants.RegistryKey_FirmwareReleaseStage)))
                    return;

                rootKey.SetValue(khclConstants.RegistryKey_FirmwareReleaseStage, (int)Default, RegistryValueKind.DWord);
                log.LogInformation("{Value} was absent; seeded with the default {Default}.",
                    khclConstants.RegistryKey_FirmwareReleaseStage, Default);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Failed to seed {Value}; the default still applies when it is read.",
                    khclConstants.RegistryKey_FirmwareReleaseStage);
            }
        }

        // Only a missing value is seeded.
        internal static bool ShouldSeed(object rawValue)
        {
            return rawValue is null;
        }

        /// <summary>
        /// Never throws. A missing key, a failed read or a bad value all yield Default, which is
        /// Stable.
        /// </summary>
        public static FirmwareReleaseStage GetReleaseStage(ILogger log)
        {
            try
            {
                RegistryKey rootKey = RegistryUtils.ApplicationRegistryRoot.GetRootRegistryKey(writable: false);
                if (rootKey is null)
                {
                    log.LogWarning("Root registry key {RootKeyPath} not found; defaulting firmware release stage to {Default}.",
                        RegistryUtils.ApplicationRegistryRoot.RootKeyPath, Default);
                    return Default;
                }

                // Resolve handles a missing value, so a key without it also yields Default.
                return Resolve(rootKey.GetValue(khclConstants.RegistryKey_FirmwareReleaseStage), log);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failed to read {Value}; defaulting to {Default}.",
                    khclConstants.RegistryKey_FirmwareReleaseStage, Default);
                return Default;
            }
        }

        // Resolves the raw DWORD as the enum's own number.
        internal static FirmwareReleaseStage Resolve(object rawValue, ILogger log)
        {
            // A missing value returns Default without logging. Only wrong types and unknown
            // numbers are logged.
            if (rawValue is null)
                return Default;

            int dword;
            switch (rawValue)
            {
                // Only a DWORD arrives as int. A QWORD arrives as long and a string value as
                // string, and both fall back to Default.
                case int i:
                    dword = i;
                    break;

                default:
                    log.LogWarning("{Value} is {Type}, not a DWORD; defaulting firmware release stage to {Default}.",
                        khclConstants.RegistryKey_FirmwareReleaseStage, rawValue.GetType().Name, Default);
                    return Default;
            }

            // Rejects numbers that match no named member, so a stray number cannot become an
            // unnamed stage.
            if (!Enum.IsDefined(typeof(FirmwareReleaseStage), dword))
            {
                log.LogWarning("{Value} = {Raw} is out of range; defaulting firmware release stage to {Default}.",
                    khclConstants.RegistryKey_FirmwareReleaseStage, dword, Default);
                return Default;
            }

            return (FirmwareReleaseStage)dword;
        }
    }
}
