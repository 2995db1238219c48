/*
 * Writes the default application mode, Standard, into the application's registry key only when the
 * mode value is missing, and leaves any existing value alone. EnsureDefaultValue takes a key that
 * is already open, which must be writable for SetValue to succeed. It does not throw: a null key
 * or any failure is only logged as a warning.
 */
using SolriRio.Common.RegistryUtils;
using SolriRio.Common.AppMode;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;

namespace ServiceLibrary.Implementation.Settings.Registry
{
    internal static class RegistryAppModeSetting
    {
        public const AppMode SeededDefault = AppMode.Standard;

        public static void EnsureDefaultValue(Microsoft.Win32.RegistryKey registryKey, ILogger log)
        {
            try
            {
                if (registryKey is null)
                {
                    log.LogWarning("Root registry key {RootKeyPath} is unavailable; {Value} was not seeded.",
                        ApplicationRegistryRoot.RootKeyPath, ApplicationRegistryValues.APP_MODE);
                    return;
                }

                // An existing value is kept whatever its registry type or content.
                if (!ShouldSeed(registryKey.GetValue(ApplicationRegistryValues.APP_MODE)))
                    return;

                // Stored as a DWORD holding the enum's number.
                registryKey.SetValue(ApplicationRegistryValues.APP_MODE, (int)SeededDefault, RegistryValueKind.DWord);
                log.LogInformation("{Value} was absent; seeded with the default {Default}.",
                    ApplicationRegistryValues.APP_MODE, SeededDefault);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Failed to seed {Value}; the mode is resolved from the registry as before.",
                    ApplicationRegistryValues.APP_MODE);
            }
        }

        // Only a missing value is seeded.
        internal static bool ShouldSeed(object rawValue)
        {
            return rawValue is null;
        }
    }
}
