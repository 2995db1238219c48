// Stand-in for the registry value HKLM\SOFTWARE\Valvavan\DesktopApp\client_server_address, where 002's
// RegistryServerAddressSetting keeps the management server's address (the registry throws here).
// The address is the file's text; a missing file reads as none.
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Settings.Registry;

public sealed class FileServerAddressSetting(string path) : IServerAddressSetting
{
    public string GetServerAddress(ILogger log) => File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;

    public void SetServerAddress(string address) => File.WriteAllText(path, address);

    /// <summary>The address a run is given is kept while none is, as a setup would write it; a changed one stays.</summary>
    public void Seed(string address)
    {
        if (!File.Exists(path) && !string.IsNullOrWhiteSpace(address))
            SetServerAddress(address);
    }
}
