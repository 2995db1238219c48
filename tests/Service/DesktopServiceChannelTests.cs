using System.Threading.Channels;
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Core.Modules.ServiceProxy;
using SolriRio.Core.Modules.ServiceProxy.Messages;
using ZALNELIO.FwUpdate;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class DesktopServiceChannelTests
{
    [Fact]
    public async Task The_desktop_channel_connects_fills_the_registry_with_the_simulated_vault_and_sees_the_service_stop()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var host = builder.Build();
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        using var pipeClient = new PubSubPipeClient("SolriRioServicePipe");
        var states = Channel.CreateUnbounded<bool>();
        pipeClient.MetaPubSub.Subscribe<ConnectionServiceChangedMessage>(m => states.Writer.WriteAsync(m.IsConnected).AsTask());
        var registry = new HwVaultRegistry();
        var listed = new TaskCompletionSource();
        registry.SnapshotChanged += (_, _) =>
        {
            if (registry.GetSnapshot().Any(d => d.DeviceName == "Vault HK5SIM0001"))
                listed.TrySetResult();
        };
        var channel = new ValvavanServiceChannel(pipeClient, registry, NullLogger<ValvavanServiceChannel>.Instance);
        var proxy = new PipeServiceProxy(channel);

        await proxy.InitializeAsync();
        Assert.True(await states.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(proxy.IsConnected);
        await channel.WaitForHwVaultCatalogReadyAsync().WaitAsync(TimeSpan.FromSeconds(30));
        await listed.Task.WaitAsync(TimeSpan.FromSeconds(30));

        await host.StopAsync();
        host.Dispose();
        Assert.False(await states.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(channel.IsHwVaultCatalogReady);
    }
}
