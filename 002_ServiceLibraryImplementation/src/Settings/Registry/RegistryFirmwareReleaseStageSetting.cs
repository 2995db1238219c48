/*
 * Seeds and reads the firmware release stage, which is kept as a DWORD under the application's
 * registry key. EnsureDefaultValue opens the root key for writing, creating it if absent, and
 * writes Release only when the value is missing. GetReleaseStage opens the key read-only and
 * passes the raw value to Resolve, which turns it into a FirmwareReleaseStage or falls back to
 * Release. Both public methods catch exceptions and log them instead of passing them on.
 */
using SolriRio.Common.RegistryUtils;
using SolriRio.Common.HwVault;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;

namespace ServiceLibrary.Implementation.Settings.Registry
{
    internal static class RegistryFirmwareReleaseStageSetting
    {
        public const FirmwareReleaseStage Default = FirmwareReleaseStage.Release;

        public static void EnsureDefaultValue(ILogger log)
        {
            try
            {
                // The existing key is opened for writing first, and it is created only when that
                // returns null; if creation also yields null, the check below stops the method.
                RegistryKey rootKey = ApplicationRegistryRoot.GetRootRegistryKey(writable: true)
                    ?? ApplicationRegistryRoot.CreateRootRegistryKey();

                if (rootKey is null)
                {
                    log.LogWarning("Root registry key {RootKeyPath} is unavailable; {Value} was not seeded.",
                        ApplicationRegistryRoot.RootKeyPath, ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE);
                    return;
                }

                if (!ShouldSeed(rootKey.GetValue(ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE)))
                    return;

                // The enum's number is written as a DWORD, which Resolve reads back through its
                // int case.
                rootKey.SetValue(ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE, (int)Default, RegistryValueKind.DWord);
                log.LogInformation("{Value} was absent; seeded with the default {Default}.",
                    ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE, Default);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Failed to seed {Value}; the default still applies when it is read.",
                    ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE);
            }
        }

        // Only a missing value is seeded.
        internal static bool ShouldSeed(object rawValue)
        {
            return rawValue is null;
        }

        /// <summary>
        /// Never throws. A missing key, a failed read or a bad value all yield Default, which is
        /// Release.
        /// </summary>
        public static FirmwareReleaseStage GetReleaseStage(ILogger log)
        {
            try
            {
                // Read-only access is enough here; a missing key is logged as a warning, not an
                // error, and yields Release.
                RegistryKey rootKey = ApplicationRegistryRoot.GetRootRegistryKey(writable: false);
                if (rootKey is null)
                {
                    log.LogWarning("Root registry key {RootKeyPath} not found; defaulting firmware release stage to {Default}.",
                        ApplicationRegistryRoot.RootKeyPath, Default);
                    return Default;
                }

                return Resolve(rootKey.GetValue(ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE), log);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failed to read {Value}; defaulting to {Default}.",
                    ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE, Default);
                return Default;
            }
        }

        // Resolves the raw DWORD as the enum's own number.
        internal static FirmwareReleaseStage Resolve(object rawValue, ILogger log)
        {
            // A missing value returns Default with no log entry, unlike the wrong-type and
            // out-of-range cases below.
            if (rawValue is null)
                return Default;

            int dword;
            switch (rawValue)
            {
                // RegistryKey.GetValue returns a DWORD as an int, so a string, binary or QWORD
                // value falls through to the default branch.
                case int i:
                    dword = i;
                    break;

                default:
                    log.LogWarning("{Value} is {Type}, not a DWORD; defaulting firmware release stage to {Default}.",
                        ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE, rawValue.GetType().Name, Default);
                    return Default;
            }

            // An int that names no enum member logs the raw number and returns Default. The value
            // EnsureDefaultValue writes, (int)FirmwareReleaseStage.Release, passes this check and
            // casts back to Release.
            if (!Enum.IsDefined(typeof(FirmwareReleaseStage), dword))
            {
                log.LogWarning("{Value} = {Raw} is out of range; defaulting firmware release stage to {Default}.",
                    ApplicationRegistryValues.FIRMWARE_RELEASE_STAGE, dword, Default);
                return Default;
            }

            return (FirmwareReleaseStage)dword;
        }
    }
}
