using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// The firmware catalog the product's server publishes: <c>GET api/firmware?model=CODE</c> lists
/// <c>[{"id","version","variant"}]</c>, newest first, and <c>GET api/firmware/ID</c> returns the image.
/// </summary>
public sealed class ProductionServerCatalog : IFirmwareCatalog
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// The server address used when none is given: the one the product is set up with
    /// (<c>HKLM\SOFTWARE\Valvavan\DesktopApp</c>, <c>client_server_address</c>).
    /// </summary>
    public static Uri? DefaultAddress { get; set; } = ReadConfiguredAddress();

    private readonly Uri? _address;
    private readonly ILogger _logger;

    public ProductionServerCatalog(Uri? address, ILogger? logger = null)
    {
        _address = address ?? DefaultAddress;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task<IReadOnlyList<FirmwareCatalogEntry>> ListAsync(string modelCode, CancellationToken cancellationToken = default)
    {
        var url = new Uri(Address, $"api/firmware?model={Uri.EscapeDataString(modelCode)}");
        _logger.LogDebug("Listing firmware: {Url}", url);
        List<FirmwareCatalogEntry?>? entries;
        try
        {
            entries = await Http.GetFromJsonAsync<List<FirmwareCatalogEntry?>>(url, cancellationToken).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new FirmwareCatalogException($"The firmware catalog sent a listing this tool cannot read: {e.Message}", e);
        }
        if (entries is null || entries.Any(e => e is null || e.Id is null || e.Version is null || e.Variant is null))
            throw new FirmwareCatalogException("The firmware catalog sent an incomplete listing.");
        return entries!;
    }

    public async Task<byte[]> DownloadAsync(string firmwareId, CancellationToken cancellationToken = default)
    {
        var url = new Uri(Address, $"api/firmware/{Uri.EscapeDataString(firmwareId)}");
        _logger.LogDebug("Downloading firmware: {Url}", url);
        var image = await Http.GetByteArrayAsync(url, cancellationToken).ConfigureAwait(false);
        return image.Length > 0 ? image : throw new FirmwareCatalogException($"The catalog sent an empty image for {firmwareId}.");
    }

    private Uri Address => _address ?? throw new FirmwareCatalogException(
        "No server address is set up on this computer, so there is no firmware catalog to ask.");

    private static Uri? ReadConfiguredAddress()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Valvavan\DesktopApp");
        return key?.GetValue("client_server_address") is string address
            && Uri.TryCreate(address.EndsWith('/') ? address : address + "/", UriKind.Absolute, out var uri) ? uri : null;
    }
}
