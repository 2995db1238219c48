/*
 * Exercises the vault's PIN, PUK and record-size rules through the service, with the dongle
 * unplugged so the simulated vault connects over Windows Bluetooth. OpenAsync connects a desktop
 * pipe client, asks the service for the vault list, and returns a session client together with a
 * function giving the desktop's latest view of the vault. FullLockAsync sets a PIN and spends
 * every PIN try, rebooting the simulated vault whenever a boot's tries are used up. The tests
 * cover unlocking with the PUK and then setting a new PIN, the three ways a PUK is refused, the
 * PIN length limit at the logon screen, and the 16 KiB cap on records, checked by both the
 * desktop's client and the service.
 */
using CredentialProvider;
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;
using SolriRio.Common.HwVault;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Connection;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;
using ZALNELIO.SDK.Client.Protocol;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class HwVaultCredentialTests
{
    /// <summary>
    /// Sent wherever a PUK other than StandIns.SimulatedVaultPuk is needed.
    /// </summary>
    private const string WrongPuk = "00000000";

    /// <summary>The service with its stand-ins; no dongle on the bus, so the vault is reached over the (simulated) Windows Bluetooth transport.</summary>
    private static IHost Build()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var host = builder.Build();
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        return host;
    }

    /// <summary>The desktop's session client for the vault it is shown, the simulated vault, and the desktop's latest view of it.</summary>
    private static async Task<(HwVaultSessionClient Vault, SimulatedVault Simulated, Func<HwVaultDeviceDto> Seen)> OpenAsync(IHost host, PubSubPipeClient desktop)
    {
        await desktop.ConnectToServer(30000);
        HwVaultDeviceDto? seen = null;
        // The view keeps the last list entry for the vault; the `?? seen` keeps it when a message
        // lacks the vault.
        desktop.MetaPubSub.Subscribe<HwVaultDevicesCollectionChangedMessage>(m =>
        {
            seen = m.Devices.FirstOrDefault(d => d.DeviceName == "Vault HK5SIM0001") ?? seen;
            return Task.CompletedTask;
        });
        // The server-side subscription must succeed before the request below, or the list it
        // triggers could be missed.
        Assert.True(await desktop.TrySubscribeOnServer<HwVaultDevicesCollectionChangedMessage>());
        await desktop.PublishOnServer(new LoginClientRequestMessage(""));
        // The vault list is known to have arrived once the view is set.
        Assert.True(await Wait.Until(() => seen is not null));
        // The simulated vault behind the Windows Bluetooth factory is needed to reboot it
        // directly.
        var simulated = ((SimulatedVaultConnectionFactory)host.Services.GetRequiredKeyedService<IHwVaultConnectionFactory>("WindowsBluetooth")).Vaults[0];
        // The session client is bound to the listed device id with 30-second RPC timeouts; Seen
        // reads the captured variable on each call.
        return (new HwVaultSessionClient(seen!.DeviceId, new HwVaultIpcRpcPendingOperations(desktop, TimeSpan.FromSeconds(30))), simulated, () => seen);
    }

    /// <summary>A PIN, then wrong PINs until no try is left, the vault rebooted each time a boot's tries are used.</summary>
    private static async Task FullLockAsync(HwVaultSessionClient vault, SimulatedVault simulated)
    {
        // A PIN is set first so the wrong PINs count against the vault's tries.
        Assert.True((await vault.SetPinAsync("2468")).IsSuccess);
        for (int i = 1; i <= Hk5CredentialLimits.PinAttemptsTotal; i++)
        {
            Assert.Equal(HwVaultIpcPinAuthOutcomeKind.WrongPin, (await vault.AuthenticatePinAsync("1111")).Value?.Kind);
            // For example, with three tries per boot, the vault reboots after tries 3, 6 and so
            // on, so the next boot's tries can be spent.
            if (i % Hk5CredentialLimits.PinAttemptsPerBoot == 0)
                simulated.Reboot();
        }
    }

    [Fact]
    public async Task A_vault_full_locked_by_wrong_PINs_is_unlocked_by_its_PUK_then_takes_a_new_PIN()
    {
        using var host = Build();
        await host.StartAsync();
        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        var (vault, simulated, seen) = await OpenAsync(host, desktop);

        await FullLockAsync(vault, simulated);
        // The wrong PIN that used the last try tells the desktop the vault is full-locked.
        Assert.True(await Wait.Until(() => seen().AuthState == HwVaultAuthStateDto.FullLocked));

        var unlocked = await vault.UnlockPukAsync(StandIns.SimulatedVaultPuk);
        // Success comes with no status code, unlike the refusals in the next test.
        Assert.Equal(new HwVaultIpcUnlockPukOutcomeDto(HwVaultIpcUnlockPukOutcomeKind.Success, null), unlocked.Value);
        // After the PUK, the vault has no PIN, so a new one must be set.
        Assert.True(await Wait.Until(() => seen().AuthState == HwVaultAuthStateDto.Uninitialized));
        Assert.True((await vault.SetPinAsync("97531")).IsSuccess);
        Assert.Equal(HwVaultIpcPinAuthOutcomeKind.Success, (await vault.AuthenticatePinAsync("97531")).Value?.Kind);
        await host.StopAsync();
    }

    [Fact]
    public async Task A_PUK_is_refused_unless_full_locked_below_the_length_limit_when_wrong_and_past_its_attempts()
    {
        using var host = Build();
        await host.StartAsync();
        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        var (vault, simulated, _) = await OpenAsync(host, desktop);

        // Before a full lock, the PUK is refused with NotFullLocked and ErrInvalidState.
        Assert.Equal(new HwVaultIpcUnlockPukOutcomeDto(HwVaultIpcUnlockPukOutcomeKind.NotFullLocked, Hk5StatusCode.ErrInvalidState),
            (await vault.UnlockPukAsync(WrongPuk)).Value);
        await FullLockAsync(vault, simulated);
        // A PUK one character shorter than the minimum is refused as an argument error, a Failure
        // rather than an outcome value.
        var tooShort = await vault.UnlockPukAsync(StandIns.SimulatedVaultPuk[..(Hk5CredentialLimits.MinPukLength - 1)]);
        Assert.Equal(HwVaultIpcErrorCode.InvalidArgument, tooShort.Failure?.Code);

        // The vault's profile allows ten PUK attempts; neither refusal above counted.
        for (int i = 0; i < 10; i++)
            Assert.Equal(new HwVaultIpcUnlockPukOutcomeDto(HwVaultIpcUnlockPukOutcomeKind.PukInvalid, Hk5StatusCode.ErrPukInvalid),
                (await vault.UnlockPukAsync(WrongPuk)).Value);
        // After ten wrong PUKs, even the right PUK is refused as PukBlocked.
        Assert.Equal(new HwVaultIpcUnlockPukOutcomeDto(HwVaultIpcUnlockPukOutcomeKind.PukBlocked, Hk5StatusCode.ErrPukBlocked),
            (await vault.UnlockPukAsync(StandIns.SimulatedVaultPuk)).Value);
        await host.StopAsync();
    }

    [Fact]
    public async Task A_new_PIN_past_the_length_limit_is_refused_at_the_logon_screen_with_the_PIN_rule_and_one_at_the_limit_is_set()
    {
        // Command codes of the logon screen protocol: 10 asks for a confirmed new PIN, and 2
        // carries an error text.
        const int GetConfirmedPin = 10, Error = 2;
        using var host = Build();
        await host.StartAsync();
        await using var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string>());
        await logonScreen.ConnectAsync();
        // Waits until the service sees the logon screen, so the PIN prompts go to this client.
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<ICredentialProviderConnectionMonitor>().IsCredentialProviderConnected));
        var manager = host.Services.GetRequiredService<IHwVaultManager>();
        IHwVaultDevice? device = null;
        // Assigned inside the lambda, so the first connected device is kept once the wait
        // succeeds.
        Assert.True(await Wait.Until(() => (device = manager.ConnectedVaultIds.Select(manager.TryGetConnectedDevice).FirstOrDefault()) is not null));
        await device!.WaitInitializationAsync(CancellationToken.None);

        // Started but not awaited; its prompts are answered through the logon screen.
        var authorizing = host.Services.GetRequiredService<IUserAuthorizationProcessor>().AuthorizeUserAsync(device, device.Id, CancellationToken.None);
        Assert.Equal(device.Id, logonScreen.Next(GetConfirmedPin).Fields[0]);
        // The PIN is one character longer than MaxPinLength.
        await logonScreen.SendAsync(CredentialProviderClient.CheckPin, device.Id, new string('7', Hk5CredentialLimits.MaxPinLength + 1), "");
        string error;
        // Empty error commands are skipped until one carries text.
        do error = logonScreen.Next(Error).Fields[0];
        while (error.Length == 0);
        // The error text is the localized new-PIN rule.
        Assert.Equal(TranslationSource.Instance["HwVault.Pin.NewPinMessage"], error);

        // The repeated prompt for a confirmed PIN is consumed before the valid PIN is sent.
        logonScreen.Next(GetConfirmedPin);
        // A PIN of exactly MaxPinLength is accepted, and authorization then completes.
        await logonScreen.SendAsync(CredentialProviderClient.CheckPin, device.Id, new string('7', Hk5CredentialLimits.MaxPinLength), "");
        await authorizing.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(AuthState.Authenticated, device.CurrentAuth.Auth);
        await host.StopAsync();
    }

    [Fact]
    public async Task A_record_over_16_KiB_is_refused_by_the_desktops_client_and_by_the_service()
    {
        using var host = Build();
        await host.StartAsync();
        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        var (vault, _, _) = await OpenAsync(host, desktop);
        // At 17 KiB, the record is 1 KiB over the cap.
        byte[] record = new byte[17 * 1024];
        var rpc = new HwVaultIpcRpcPendingOperations(desktop, TimeSpan.FromSeconds(30));

        // The client refuses it without asking: the service would answer this id HwVaultOffline.
        Assert.Equal(HwVaultIpcErrorCode.InvalidArgument, (await new HwVaultSessionClient("no-such-vault", rpc).StorageWriteAsync(1, 1, record)).Failure?.Code);
        // The service refuses the request as a client that skips the cap would send it.
        Assert.Equal(HwVaultIpcErrorCode.InvalidArgument, (await rpc.ExecuteStorageWriteAsync(vault.HwVaultId, 1, 1, record, CancellationToken.None)).Failure?.Code);
        // Both refusals are InvalidArgument, from the client before sending and from the service
        // on receipt.
        await host.StopAsync();
    }
}
