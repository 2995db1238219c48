using HwVaultSim;
using ManagementServer;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.FwUpdate;
using ZalnelioDevice;

namespace Security.Tests.App;

/// <summary>
/// Shares the "service pipe" collection with the other host tests, so xUnit runs them one at a time
/// against the same named pipe.
/// </summary>
[Collection("service pipe")]
public class HwVaultFirmwareUpdateTests
{
    [Theory]
    [InlineData(false, HwVaultFirmwareUpdateOutcome.Success, "1.5.0")]
    [InlineData(true, HwVaultFirmwareUpdateOutcome.SwapRefused, "1.4.0")]
    public async Task The_card_updates_the_Bluetooth_vault_which_comes_back_running_what_it_booted(bool flipByte, HwVaultFirmwareUpdateOutcome outcome, string running)
    {
        // The image tool's build, published for the vault's model; a flipped byte breaks the hash its TLV states.
        var image = McubootImageBuilder.Firmware("SECKEY", "1.5.0");
        // Flipping the lowest bit of byte 100 changes the image after its hash was written into
        // it.
        if (flipByte) image[100] ^= 1;
        await using var server = await StandInServer.StartAsync();
        server.AssignVault("HK5SIM0001", "ann", "ann@corp.example");
        server.AddFirmware("HK5", "1.5.0", "SECKEY", "Release", image);
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        StandIns.Join(host, workstation, server.Address.ToString());
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        using var pipe = new PubSubPipeClient("SolriRioServicePipe");
        var page = new Page(pipe);
        var completed = new TaskCompletionSource<HwVaultFirmwareUpdateCompletedMessage>();
        var reconnected = new TaskCompletionSource<bool>();
        // Every PIN dialog request is answered at once with "2468" for the same vault id, sent
        // back to the server.
        pipe.MetaPubSub.Subscribe<ShowHwVaultPinDialogMessage>(m => pipe.PublishOnServer(new HwVaultPinDialogCompletedMessage(m.HwVaultId, "2468")));
        pipe.MetaPubSub.Subscribe<HwVaultFirmwareUpdateCompletedMessage>(m => { completed.TrySetResult(m); return Task.CompletedTask; });
        pipe.MetaPubSub.Subscribe<HwVaultFirmwareUpdateReconnectedMessage>(m => { reconnected.TrySetResult(m.Restored); return Task.CompletedTask; });
        await page.Proxy.InitializeAsync();
        // Asking the server for these messages makes it forward them over the pipe to this client.
        await pipe.TrySubscribeOnServer<ShowHwVaultPinDialogMessage>();
        await pipe.TrySubscribeOnServer<HwVaultFirmwareUpdateCompletedMessage>();
        await pipe.TrySubscribeOnServer<HwVaultFirmwareUpdateReconnectedMessage>();
        await page.Until(vm => vm.ShowVaultContent);

        // The user logs on and connects the vault; at the end of its connection the service finds 1.5.0 for it.
        workstation.Logon("ann", "corp", UnlockAccountType.Local);
        // The registry holds exactly one vault, and it is connected by its device id after the
        // logon, so the connection has a user.
        await pipe.PublishOnServer(new StartHwVaultPairedConnectionMessage(page.Registry.GetSnapshot().Single().DeviceId));
        await page.Until(vm => vm.IsFirmwareUpdateAvailable);
        Assert.Equal(("1.4.0", "1.5.0"), (page.Vm.CardFirmwareVersion, page.Vm.CardAvailableFirmwareVersion));

        await page.Run(page.Vm.UpdateFirmwareCommand);
        // Waits up to 60 seconds for the outcome and then up to 30 for the vault to return.
        // Restored must be true in both cases.
        Assert.Equal(outcome, (await completed.Task.WaitAsync(TimeSpan.FromSeconds(60))).Outcome);
        Assert.True(await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // Back over Bluetooth, the vault reports the version it booted into; 1.5.0 is offered only while it isn't running.
        await page.Until(vm => vm.ShowVaultContent && vm.CardFirmwareVersion == running && vm.IsFirmwareUpdateAvailable == flipByte);
        await host.StopAsync();
    }
}
