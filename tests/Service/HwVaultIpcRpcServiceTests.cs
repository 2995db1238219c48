/*
 * A desktop pipe client gets the vault list from the service, then sets a PIN, authenticates, and
 * writes and reads back a record. All of it goes through HwVaultSessionClient over the pipe RPC,
 * with the vault reached over simulated Bluetooth. It then spends three wrong PINs, power-cycles
 * the simulated vault and spends one more, checking that the listed remaining tries and auth state
 * follow. A call for an unknown device id must fail as HwVaultOffline.
 */
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;
using ZALNELIO.FwUpdate;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class HwVaultIpcRpcServiceTests
{
    [Fact]
    public async Task The_desktop_gets_the_vault_list_then_sets_the_vaults_PIN_and_writes_and_reads_a_record_over_the_service_pipe_and_the_list_follows_the_vaults_tries_after_its_power_cycle()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var simulated = new SimulatedVault("HK5SIM0001", 0xC0FFEE000001);
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), simulated);
        using var host = builder.Build();
        // No dongle on the bus: the vault is reached over the (simulated) Windows Bluetooth transport.
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        var listed = new TaskCompletionSource<HwVaultDeviceDto>();
        HwVaultDeviceDto? latest = null;
        desktop.MetaPubSub.Subscribe<HwVaultDevicesCollectionChangedMessage>(m =>
        {
            // Each list message updates the latest view; the first one that has the vault also
            // completes the wait.
            if (m.Devices.FirstOrDefault(d => d.DeviceName == "Vault HK5SIM0001") is { } vault)
                listed.TrySetResult(latest = vault);
            return Task.CompletedTask;
        });
        Assert.True(await desktop.TrySubscribeOnServer<HwVaultDevicesCollectionChangedMessage>());
        // The request that yields the list is published only after the server-side subscription
        // succeeded.
        await desktop.PublishOnServer(new LoginClientRequestMessage(""));
        var device = await listed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.StartsWith(@"BTHLEDevice\", device.DeviceId);

        var rpc = new HwVaultIpcRpcPendingOperations(desktop, TimeSpan.FromSeconds(30));
        var vault = new HwVaultSessionClient(device.DeviceId, rpc);
        var setPin = await vault.SetPinAsync("2468");
        // On failure, the failure text becomes the assertion message.
        Assert.True(setPin.IsSuccess, setPin.Failure?.ToString());
        var auth = await vault.AuthenticatePinAsync("2468");
        Assert.Equal(HwVaultIpcPinAuthOutcomeKind.Success, auth.Value?.Kind);

        // A UTF-8 literal gives the JSON bytes directly.
        byte[] account = "{\"name\":\"mail\",\"login\":\"me\"}"u8.ToArray();
        var written = await vault.StorageWriteAsync(1, 1, account);
        Assert.True(written.IsSuccess, written.Failure?.ToString());
        // The record is read back by the id the write returned.
        var read = await vault.StorageReadAsync(1, written.Value.RecordId);
        Assert.Equal(account, read.Value);

        // Three wrong PINs lock the vault until its power cycle; the list follows the tries it reports after it.
        for (int i = 0; i < 3; i++)
            await vault.AuthenticatePinAsync("1111");
        // Three wrong PINs leave 5 tries in total, and the vault is locked until its power cycle.
        Assert.True(await Wait.Until(() => latest?.RemainingPinAttemptsTotal == 5));
        simulated.Reboot();
        await vault.AuthenticatePinAsync("1111");
        // After the reboot, one more wrong PIN leaves 4 tries, and the state returns to
        // Unauthenticated rather than locked.
        Assert.True(await Wait.Until(() => latest is { RemainingPinAttemptsTotal: 4, AuthState: HwVaultAuthStateDto.Unauthenticated }));

        var unknown = await new HwVaultSessionClient("no-such-vault", rpc).StorageReadAsync(1, 1);
        // The same RPC object answers HwVaultOffline for an id the service does not know.
        Assert.Equal(HwVaultIpcErrorCode.HwVaultOffline, unknown.Failure?.Code);
        await host.StopAsync();
    }
}
