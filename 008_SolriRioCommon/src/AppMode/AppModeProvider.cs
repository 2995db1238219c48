using Microsoft.Win32;

namespace SolriRio.Common.AppMode;

public sealed class AppModeProvider : IAppModeProvider
{
    public AppMode Mode { get; }
    public bool IsHwVaultEnabled => Mode == AppMode.Full;

    // Takes an open RegistryKey so callers control which hive/view is used; never creates or modifies the key.
    public AppModeProvider(RegistryKey registryKey)
    {
        // Read once here; later registry edits are not seen until a new instance is built.
        Mode = ReadMode(registryKey);
    }

    private static AppMode ReadMode(RegistryKey? registryKey)
    {
        try
        {
            // Only a DWORD (boxed int) counts; a missing value, string data or a read exception
            // falls through to Standard.
            if (registryKey?.GetValue(Common.RegistryUtils.ApplicationRegistryValues.APP_MODE) is int appModeValue)
            {
                // Any number other than 1, including 2, selects Standard.
                return appModeValue == 1 ? AppMode.Full : AppMode.Standard;
            }
        }
        catch { }

        return AppMode.Standard;
    }
}
