/*
 * Starts the service with the simulated dongle unplugged, then builds and starts the desktop from
 * its own registrations. It records every connection-state change in a channel and waits for three
 * things: the connection, the vault catalog being ready, and the simulated vault appearing in the
 * registry. Stopping and disposing the service must then show up on the desktop as a disconnect
 * and a catalog that is no longer ready.
 */
using System.Threading.Channels;
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Core.Modules.ServiceProxy;
using SolriRio.Core.Modules.ServiceProxy.Messages;
using ZALNELIO.FwUpdate;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class DesktopServiceChannelTests
{
    [Fact]
    public async Task The_desktop_started_from_its_own_graph_connects_fills_the_registry_with_the_simulated_vault_and_sees_the_service_stop()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        // The desktop's own graph and start (App's registrations, no XAML).
        using var client = Security.Tests.App.DesktopHost.Build();
        var pipeClient = client.Services.GetRequiredService<PubSubPipeClient>();
        // The unbounded channel keeps every state change in order, so the first read is the
        // connect and the second is the disconnect after the service stops.
        var states = Channel.CreateUnbounded<bool>();
        // Subscribed before StartServicesAsync, so the first connect is not missed.
        pipeClient.MetaPubSub.Subscribe<ConnectionServiceChangedMessage>(m => states.Writer.WriteAsync(m.IsConnected).AsTask());
        var registry = client.Services.GetRequiredService<IHwVaultRegistry>();
        var listed = new TaskCompletionSource();
        // Each snapshot change rescans the whole snapshot; TrySetResult lets later changes fire
        // without throwing once the vault is found.
        registry.SnapshotChanged += (_, _) =>
        {
            if (registry.GetSnapshot().Any(d => d.DeviceName == "Vault HK5SIM0001"))
                listed.TrySetResult();
        };
        var channel = client.Services.GetRequiredService<IValvavanServiceChannel>();
        var proxy = client.Services.GetRequiredService<IServiceProxy>();

        // Subscriptions and handlers must be in place before this start.
        await SolriRio.App.StartServicesAsync(client.Services);
        Assert.True(await states.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(proxy.IsConnected);
        await channel.WaitForHwVaultCatalogReadyAsync().WaitAsync(TimeSpan.FromSeconds(30));
        await listed.Task.WaitAsync(TimeSpan.FromSeconds(30));

        await host.StopAsync();
        // Disposed right after stopping; the desktop's disconnect is awaited only after both.
        host.Dispose();
        Assert.False(await states.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(channel.IsHwVaultCatalogReady);
    }
}
