using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.FwUpdate;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class HwVaultServiceTests
{
    [Fact]
    public async Task The_desktop_logs_in_over_the_service_pipe_and_gets_the_vault_list_with_the_simulated_vault()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        // No dongle on the bus: the vault is reached over the (simulated) Windows Bluetooth transport.
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        var listed = new TaskCompletionSource<HwVaultDeviceDto>();
        desktop.MetaPubSub.Subscribe<HwVaultDevicesCollectionChangedMessage>(m =>
        {
            if (m.Devices.FirstOrDefault(d => d.DeviceName == "Vault HK5SIM0001") is { } vault)
                listed.TrySetResult(vault);
            return Task.CompletedTask;
        });
        Assert.True(await desktop.TrySubscribeOnServer<HwVaultDevicesCollectionChangedMessage>());
        await desktop.PublishOnServer(new LoginClientRequestMessage(""));

        var device = await listed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.StartsWith(@"BTHLEDevice\", device.DeviceId);
        await host.StopAsync();
    }
}
