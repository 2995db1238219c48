// Stands in for: the product server's firmware catalog, as ProductionServerCatalog asks it
// (GET api/firmware?model=, GET api/firmware/{id}), served on 127.0.0.1 from the images it is given.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalnelioDevice;

public sealed class CatalogServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CatalogServer(WebApplication app, Uri address) => (_app, Address) = (app, address);

    public Uri Address { get; }

    /// <summary>Serves each image under its model; the listing's version is read off the image's header.</summary>
    public static async Task<CatalogServer> StartAsync(IEnumerable<(string Model, string Variant, byte[] Image)> builds)
    {
        var entries = builds.Select(b => (b.Model, b.Variant, McubootImageBuilder.Inspect(b.Image).Version, b.Image))
            .Select(b => (b.Model, Id: $"{b.Model}-{b.Variant}-{b.Version}".ToLowerInvariant(), b.Variant, b.Version, b.Image)).ToList();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapGet("/api/firmware", (string model) => entries.Where(e => e.Model == model)
            .Select(e => new { id = e.Id, version = e.Version, variant = e.Variant }));
        app.MapGet("/api/firmware/{id}", (string id) => entries.FirstOrDefault(e => e.Id == id) is { Image: { } image }
            ? Results.Bytes(image, "application/octet-stream") : Results.NotFound());
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new CatalogServer(app, new Uri(address + "/"));
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync().ConfigureAwait(false);
}
