using HwVaultSim;
using ManagementServer;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml.Controls;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection;
using SolriRio.Common.HwVault;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.RangingDongle;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Core.Modules.ServiceProxy;
using SolriRio.Modules.DialogFactory;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.Modules.HwVaultFirmwareUpdate;
using SolriRio.Modules.HwVaultWipe;
using SolriRio.Modules.RangingDongle;
using SolriRio.ViewModels;
using SolriRio.ViewModels.PasswordManager;
using SolriRio.Views.Dialogs;
using ZALNELIO.FwUpdate;

namespace Security.Tests.App;

/// <summary>
/// Runs one at a time with the other tests in the "service pipe" collection, which all use the
/// service's named pipe.
/// </summary>
[Collection("service pipe")]
public class HwVaultViewModelServiceTests
{
    [Fact]
    public async Task The_page_follows_the_service_from_the_dongle_to_the_Bluetooth_vault_its_PIN_and_its_wipe()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        await host.StartAsync();
        // The dongle has answered before the desktop starts (its serial and the login's state would otherwise race).
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<IRangingDongleMonitor>().Current.SerialNumber is not null));

        // Made before the connection, as the app's start makes it, so it takes the state the service sends at login.
        using var pipe = new PubSubPipeClient("SolriRioServicePipe");
        // With appStore set, the app's own password-manager store stays registered, so Store below
        // is the real one and is asked for availability.
        var page = new Page(pipe, appStore: true);
        await page.Proxy.InitializeAsync();

        // With a single dongle present, the page offers Add device and takes the serial reported
        // by the simulated dongle.
        await page.Until(vm => vm.Service.IsServiceConnected && vm.IsSingleDongle && vm.ShowAddDevice);
        Assert.Equal("RD1SIM0001", page.Vm.DongleSerialNumber);
        Assert.False(page.Vm.ShowConnectSurface);

        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        // Unplugging the dongle moves the page out of dongle mode to the Bluetooth vault, which
        // needs authentication but no PIN change.
        await page.Until(vm => vm.ShowVaultContent && !vm.IsDongleMode);
        Assert.Equal("Vault HK5SIM0001", page.Vm.CardDeviceName);
        Assert.True(page.Vm.IsRequiredAuthentication);
        Assert.False(page.Vm.IsPinChangeRequired);

        // What the PIN dialog's flow does once the user typed a PIN, through the client the page hands it.
        await page.Run(page.Vm.AuthenticateCommand);
        // The command hands the device and a session client to the flow. The recording flow only
        // stores them, so the PIN steps are done here through that client: set the PIN, then
        // authenticate with it.
        var (device, client) = Assert.Single(page.Flows.Authenticated);
        Assert.Equal("Vault HK5SIM0001", device.DeviceName);
        Assert.True((await client.SetPinAsync("2468")).IsSuccess);
        Assert.Equal(HwVaultIpcPinAuthOutcomeKind.Success, (await client.AuthenticatePinAsync("2468")).Value?.Kind);
        // The prompt clears only once the service reports the new auth state back to the page.
        await page.Until(vm => !vm.IsRequiredAuthentication);
        // With no management server the service's main workflow for the vault doesn't finish: the store serves no
        // vault, and the page keeps its password manager (Add) disabled.
        Assert.Equal(HwVaultStoreAvailability.NoVault, await page.Store.GetVaultAvailabilityAsync(default));
        Assert.False(page.Vm.IsPasswordManagerEnabled);
        // What the firmware-update flow asks first: a Bluetooth vault with no key on USB is updated over Bluetooth.
        var plan = (await client.GetFirmwareUpdatePlanAsync()).Value;
        // The plan must allow a start over Bluetooth.
        Assert.True(plan is { Transport: HwVaultFirmwareUpdateTransport.Ble, CanStart: true });

        // With WipeOnConfirm set, the recording flow calls the client's wipe, so the vault is
        // really wiped on the service side.
        page.Flows.WipeOnConfirm = true;
        await page.Run(page.Vm.WipeCommand);
        Assert.Equal(HwVaultWipeFlowResult.Wiped, page.Flows.WipeResult);
        // The wiped vault leaves; the page goes back to the paired vault to connect.
        await page.Until(vm => !vm.ShowVaultContent && vm.ShowConnectSurface && vm.HasSinglePairedVault);
        // The paired entry's display name is the vault's device name.
        Assert.Equal("Vault HK5SIM0001", page.Vm.PairedVaults[0].DisplayName);

        // Stopping and disposing the host closes the pipe, which the page must notice as a lost
        // service connection.
        await host.StopAsync();
        host.Dispose();
        await page.Until(vm => !vm.Service.IsServiceConnected);
    }

    [Fact]
    public async Task A_vault_the_server_holds_without_an_owner_ends_its_run_as_not_assigned_and_the_page_lists_it_so()
    {
        // No vault is assigned on this server, so the service's run for the vault ends with the
        // server holding it without an owner.
        await using var server = await StandInServer.StartAsync();
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        // The logon happens before the host is built and joined, so a user session already exists
        // when the service starts.
        workstation.Logon("ann", "corp", UnlockAccountType.Local);
        using var host = builder.Build();
        StandIns.Join(host, workstation, server.Address.ToString());
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        using var pipe = new PubSubPipeClient("SolriRioServicePipe");
        var page = new Page(pipe);
        await page.Proxy.InitializeAsync();
        // The page lists the vault as paired, with the held failure VaultNotAssigned, and the
        // server has received no status for it.
        await page.Until(vm => vm.PairedVaults.Count == 1 && vm.PairedVaults[0].HeldFailure == HwVaultHeldFailureDto.VaultNotAssigned);
        Assert.Empty(server.VaultStatus);
        await host.StopAsync();
    }
}

public class HwVaultViewModelTests
{
    /// <summary>
    /// Names a vault "Key " plus its id, and marks its main workflow finished exactly when it is
    /// connected.
    /// </summary>
    private static HwVaultDeviceDto Vault(string id, bool connected = true, HwVaultAuthStateDto state = HwVaultAuthStateDto.Authenticated)
        => new() { DeviceId = id, DeviceName = "Key " + id, IsConnected = connected, AuthState = state, IsMainWorkflowFinished = connected };

    [Fact]
    public void The_card_shows_one_reason_at_a_time_why_the_connected_vault_cant_be_used()
    {
        // This pipe client is never connected; only the registry and the client's local bus feed
        // the page.
        using var pipe = new PubSubPipeClient("test-hwvault-card");
        var page = new Page(pipe);
        var vault = Vault("v1", state: HwVaultAuthStateDto.PinChangeRequired);

        // v1 is connected and needs a PIN change, while v2 is paired but offline. The card asks
        // for authentication and shows the password manager, but keeps it disabled.
        page.Registry.ApplyFullSnapshot([vault, Vault("v2", connected: false)]);
        Assert.True(page.Vm.ShowVaultContent && page.Vm.IsRequiredAuthentication && page.Vm.IsPinChangeRequired);
        Assert.True(page.Vm.IsPasswordManagerVisible && !page.Vm.IsPasswordManagerEnabled);
        Assert.False(page.Vm.ShowConnectSurface);

        // Each upsert replaces v1, and the card shows one reason only: a full lock hides both the
        // authentication prompt and the password manager.
        page.Registry.Upsert(vault with { AuthState = HwVaultAuthStateDto.FullLocked });
        Assert.True(page.Vm.IsDeviceLocked && page.Vm.IsFullLocked);
        Assert.False(page.Vm.IsRequiredAuthentication || page.Vm.IsPasswordManagerVisible);

        // An outdated-firmware incompatibility takes precedence over the full lock.
        page.Registry.Upsert(vault with { AuthState = HwVaultAuthStateDto.FullLocked, Incompatibility = HwVaultIncompatibilityDto.FirmwareOutdated });
        Assert.True(page.Vm.IsVaultIncompatible && page.Vm.IsFirmwareOutdated);
        Assert.False(page.Vm.IsDeviceLocked);

        // A rejected status hides the prompt and disables AuthenticateCommand even though the
        // vault is unauthenticated.
        page.Registry.Upsert(vault with { AuthState = HwVaultAuthStateDto.Unauthenticated, IsStatusRejected = true });
        Assert.True(page.Vm.IsVaultStatusRejected);
        Assert.False(page.Vm.IsRequiredAuthentication || page.Vm.AuthenticateCommand.CanExecute(null));

        // Once v1 disconnects, the page turns to the connect surface, listing both paired vaults
        // in snapshot order.
        page.Registry.Upsert(vault with { IsConnected = false });
        Assert.False(page.Vm.ShowVaultContent || page.Vm.IsVaultStatusRejected);
        Assert.True(page.Vm.ShowConnectSurface && page.Vm.HasMultiplePairedVaults);
        Assert.Equal(["Key v1", "Key v2"], page.Vm.PairedVaults.Select(v => v.DisplayName));
    }

    [Fact]
    public async Task With_one_dongle_the_page_shows_its_own_vault_and_answers_another_armed_vault_by_its_notice()
    {
        using var pipe = new PubSubPipeClient("test-hwvault-dongle");
        var page = new Page(pipe);
        // The own vault carries the dongle id prefix and comes from the pairing record; it starts
        // disconnected.
        var own = Vault(RangingDongleVaultId.Prefix + "1", connected: false) with { IsFromPairingRecord = true };
        page.Registry.ApplyFullSnapshot([own, Vault("bt1", connected: false)]);
        // A single dongle reported on the bus switches the page to its dongle surface. The own
        // vault appears on the dongle card, and neither vault appears in the paired list.
        await pipe.MetaPubSub.Publish(new RangingDongleStateChangedMessage(RangingDongleState.Single, "2.1", "RD1"));

        Assert.True(page.Vm.ShowDongleSurface && page.Vm.ShowDongleInactiveCard && page.Vm.ShowDongleConnect);
        Assert.Equal("Key dongle#1", page.Vm.DongleCardDeviceName);
        Assert.False(page.Vm.ShowConnectSurface || page.Vm.ShowAddDevice);
        Assert.Empty(page.Vm.PairedVaults);

        // The dongle is armed for a vault that isn't the recorded one: the primary answer goes back to the own vault.
        await pipe.MetaPubSub.Publish(new RangingDonglePairingStateChangedMessage { State = RangingDonglePairingState.OtherVault, OtherVaultName = "Key X" });
        // The other-vault notice replaces the connect prompt, and its resource prefix selects the
        // notice's strings.
        Assert.True(page.Vm.ShowDongleOtherVault);
        Assert.False(page.Vm.ShowDongleConnect);
        Assert.Equal("RangingDongle_OtherVault", page.Vm.OtherDongleVaultResourcePrefix);
        // The primary answer keeps the known paired vault and the secondary uses the armed one;
        // Flows records them in that order.
        await page.Run(page.Vm.OtherDongleVaultPrimaryCommand);
        await page.Run(page.Vm.OtherDongleVaultSecondaryCommand);
        Assert.Equal(["UseKnownPairedVault", "UseArmedVault"], page.Flows.Dongle);

        // A lost bond on the own vault shows its own dongle notice.
        page.Registry.Upsert(own with { IsBondLost = true });
        Assert.True(page.Vm.ShowDongleBondLost);

        // Once the own vault connects, the page leaves the dongle surface for the vault card but
        // stays in single-dongle mode. RemovePairCommand then passes that vault to the flow.
        page.Registry.Upsert(own with { IsConnected = true });
        Assert.True(page.Vm.ShowVaultContent && page.Vm.IsSingleDongle);
        Assert.False(page.Vm.ShowDongleSurface);
        await page.Run(page.Vm.RemovePairCommand);
        Assert.Equal(own.DeviceId, Assert.Single(page.Flows.RemovedPairs));

        // With no dongle left, the page leaves dongle mode and hides the vault card, and it offers
        // a single paired vault to connect.
        await pipe.MetaPubSub.Publish(new RangingDongleStateChangedMessage(RangingDongleState.None, "", ""));
        Assert.False(page.Vm.IsDongleMode || page.Vm.ShowVaultContent);
        Assert.True(page.Vm.HasSinglePairedVault && page.Vm.ConnectCommand.CanExecute(null));
    }

    [Fact]
    public async Task The_password_manager_lists_the_vaults_accounts_while_the_card_is_authenticated_and_empties_when_not()
    {
        using var pipe = new PubSubPipeClient("test-hwvault-accounts");
        var page = new Page(pipe);
        // Seeds the recording store with one account.
        page.Flows.Accounts.Add(new AccountRecord { StorageId = [1], Name = "Mail", Login = "me@example.com" });
        var vault = Vault("v1");

        // A connected, authenticated vault enables the password manager, which loads the one
        // account and shows its Login as the Username.
        page.Registry.ApplyFullSnapshot([vault]);
        await page.Until(vm => vm.IsPasswordManagerEnabled && vm.PasswordManagerViewModel.Accounts.Count == 1);
        Assert.Equal("me@example.com", page.Vm.PasswordManagerViewModel.Accounts[0].Username);

        // The PIN session ends: the store asks for authentication and the list empties.
        page.Flows.Availability = HwVaultStoreAvailability.AuthenticationRequired;
        // The store is switched before the upsert, so any reload the upsert causes already sees
        // AuthenticationRequired.
        page.Registry.Upsert(vault with { AuthState = HwVaultAuthStateDto.Unauthenticated });
        await page.Until(vm => !vm.IsPasswordManagerEnabled && vm.PasswordManagerViewModel.Accounts.Count == 0);
    }

    [Fact]
    public async Task A_vault_connected_from_the_list_is_busy_until_the_service_answers_and_shows_when_it_had_no_link()
    {
        // This bus stands in for the service and answers every paired-connection request with
        // NoLink for the same device id.
        var service = new MetaPubSub();
        service.Subscribe<StartHwVaultPairedConnectionMessage>(m => service.Publish(
            new HwVaultManualConnectionCompletedMessage { Outcome = HwVaultManualConnectionOutcome.NoLink, WindowsDeviceId = m.WindowsDeviceId }));
        using var server = new PubSubPipeServer(service);
        server.StartServer("test-hwvault-connect");
        using var pipe = new PubSubPipeClient("test-hwvault-connect");
        var page = new Page(pipe);
        var answered = new TaskCompletionSource();
        // The client's own subscription signals when the answer arrives, so the item is checked
        // only after that.
        pipe.MetaPubSub.Subscribe<HwVaultManualConnectionCompletedMessage>(_ => { answered.TrySetResult(); return Task.CompletedTask; });
        await page.Proxy.InitializeAsync();
        page.Registry.ApplyFullSnapshot([Vault("v1", connected: false), Vault("v2", connected: false)]);
        // The second vault is used so that the first one's flag shows the answer reached only the
        // requesting item.
        var item = page.Vm.PairedVaults[1];

        await page.Run(item.ConnectCommand);
        await answered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The item is busy from the command until the answer arrives; NoLink then leaves it idle
        // with HasNoLink set.
        await page.Until(_ => item.HasNoLink && !item.IsBusy);
        Assert.False(page.Vm.PairedVaults[0].HasNoLink);

        // A request the pipe can't carry leaves the vault free to be tried again.
        server.Dispose();
        // Once the page sees the disconnection, a connect request cannot be sent, and the item is
        // left neither busy nor marked as having no link.
        await page.Until(vm => !vm.Service.IsServiceConnected);
        await page.Run(item.ConnectCommand);
        Assert.False(item.IsBusy || item.HasNoLink);
    }
}

/// <summary>The page's graph as the app builds it (App's registrations), over the given pipe, with flows that record what they are given.</summary>
internal sealed class Page
{
    public IHwVaultRegistry Registry { get; }
    public IServiceProxy Proxy { get; }
    public Flows Flows { get; } = new();
    public UiThread Ui { get; } = new();
    public HwVaultViewModel Vm { get; }
    public IHwVaultPasswordManagerStore Store { get; }

    public Page(PubSubPipeClient pipe, bool appStore = false)
    {
        var desktop = DesktopHost.Build(services =>
        {
            services.AddSingleton(pipe);
            services.AddSingleton<IUiDispatcher>(Ui);
            // One Flows object serves every flow interface, so whatever any flow receives is read
            // back from Page.Flows.
            services.AddSingleton<IHwVaultAuthenticationFlow>(Flows);
            services.AddSingleton<IHwVaultWipeFlow>(Flows);
            services.AddSingleton<IHwVaultFirmwareUpdateFlow>(Flows);
            services.AddSingleton<IRangingDongleFlow>(Flows);
            services.AddSingleton<IHwVaultReauthenticationFlow>(Flows);
            services.AddSingleton<IPasswordAccountDialogFactory>(Flows);
            // Without appStore, the store is Flows as well, answering with its Availability and
            // Accounts.
            if (!appStore)
                services.AddSingleton<IHwVaultPasswordManagerStore>(Flows);
        });
        // All four come from the desktop container; the tests push state into Registry and read
        // the effect from Vm.
        Registry = desktop.Services.GetRequiredService<IHwVaultRegistry>();
        Proxy = desktop.Services.GetRequiredService<IServiceProxy>();
        Vm = desktop.Services.GetRequiredService<HwVaultViewModel>();
        Store = desktop.Services.GetRequiredService<IHwVaultPasswordManagerStore>();
    }

    /// <summary>
    /// The lock is held only while ExecuteAsync runs up to its first pending await, so a command's
    /// start never interleaves with a dispatched update; the returned task is awaited outside the
    /// lock.
    /// </summary>
    public Task Run(CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command)
    {
        lock (Ui)
            return command.ExecuteAsync(null);
    }

    public async Task Until(Func<HwVaultViewModel, bool> condition)
    {
        // Polls through Wait.Until, evaluating the condition under the UI lock so the view model
        // is never read mid-update; a false result fails with the message.
        Assert.True(await Wait.Until(() => { lock (Ui) return condition(Vm); }), "The page never reached the awaited state.");
    }
}

/// <summary>The UI thread: one change at a time.</summary>
internal sealed class UiThread : IUiDispatcher
{
    /// <summary>
    /// Locking the instance, which Page also locks, lets only one action or check run at a time.
    /// Monitor locks are reentrant, so an action that dispatches again from within runs inline.
    /// </summary>
    public void Run(Action action)
    {
        lock (this)
            action();
    }
}

internal sealed class Flows : IHwVaultAuthenticationFlow, IHwVaultWipeFlow, IHwVaultFirmwareUpdateFlow, IRangingDongleFlow,
    IHwVaultReauthenticationFlow, IPasswordAccountDialogFactory, IHwVaultPasswordManagerStore
{
    public List<(HwVaultDeviceDto Device, IHwVaultSessionClient Client)> Authenticated { get; } = [];
    public List<string> Dongle { get; } = [];
    public List<string> RemovedPairs { get; } = [];
    public bool WipeOnConfirm;
    public HwVaultWipeFlowResult? WipeResult;
    public HwVaultStoreAvailability Availability;
    public List<AccountRecord> Accounts { get; } = [];

    public Task<bool> AuthenticateAsync(HwVaultDeviceDto device, IHwVaultSessionClient client, CancellationToken cancellationToken = default)
    {
        // Records the pair and reports the flow as not completed, leaving the PIN steps to the
        // test.
        Authenticated.Add((device, client));
        return Task.FromResult(false);
    }

    /// <summary>What the wipe flow does once the user confirmed on the vault.</summary>
    public async Task<HwVaultWipeFlowResult> WipeAsync(HwVaultDeviceDto device, IHwVaultSessionClient client, HwVaultWipeReason reason = HwVaultWipeReason.UserInitiated, CancellationToken cancellationToken = default)
    {
        // The result is Wiped only when WipeOnConfirm is set and the client's wipe succeeds, and
        // otherwise Cancelled. When WipeOnConfirm is false, the && skips the client call entirely.
        WipeResult = WipeOnConfirm && (await client.WipeAsync(cancellationToken)).IsSuccess ? HwVaultWipeFlowResult.Wiped : HwVaultWipeFlowResult.Cancelled;
        return WipeResult.Value;
    }

    /// <summary>What the firmware-update flow does once the user confirmed: asks the service to start (the outcome comes as a message).</summary>
    public async Task<HwVaultFirmwareUpdateOutcome> UpdateAsync(HwVaultDeviceDto device, IHwVaultSessionClient client, string firmwareId, CancellationToken cancellationToken = default)
        => (await client.StartFirmwareUpdateAsync(firmwareId, device.AvailableFirmwareVersion!, cancellationToken)).IsSuccess
            ? HwVaultFirmwareUpdateOutcome.Success : HwVaultFirmwareUpdateOutcome.Failed;

    /// <summary>
    /// The add-device and dongle answers append their names to Dongle in call order;
    /// RemovePairAsync records the device id and reports success.
    /// </summary>
    public Task AddDeviceAsync() { Dongle.Add("AddDevice"); return Task.CompletedTask; }
    public Task<bool> RemovePairAsync(HwVaultDeviceDto device) { RemovedPairs.Add(device.DeviceId); return Task.FromResult(true); }
    public Task<bool> UseArmedVaultAsync() { Dongle.Add("UseArmedVault"); return Task.FromResult(true); }
    public Task UseKnownPairedVaultAsync() { Dongle.Add("UseKnownPairedVault"); return Task.CompletedTask; }

    /// <summary>
    /// Reauthentication always reports NotCompleted here.
    /// </summary>
    public Task<HwVaultAuthenticationResult> ReauthenticateAsync(HwVaultDeviceDto device, IHwVaultSessionClient client, CancellationToken cancellationToken = default)
        => Task.FromResult(HwVaultAuthenticationResult.NotCompleted);
    public IPasswordAccountDialogAccessor GetPasswordAccountDialog() => throw new NotSupportedException();
    public Task<ContentDialogResult> ConfirmDeletePasswordAccountAsync(string accountDisplayName) => throw new NotSupportedException();

    /// <summary>The vault's password-manager store: the accounts, while the vault is available.</summary>
    public Task<HwVaultStoreAvailability> GetVaultAvailabilityAsync(CancellationToken cancellationToken) => Task.FromResult(Availability);
    /// <summary>
    /// Returns a copy of Accounts, so later changes to the list do not alter a result already
    /// handed out.
    /// </summary>
    public Task<IReadOnlyList<AccountRecord>> LoadAccountsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<AccountRecord>>([.. Accounts]);
    public Task<AccountRecord> SaveOrUpdateAccountAsync(SaveAccountRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task SetPasswordAsync(byte[] storageId, byte[] password, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task DeleteAccountAsync(byte[] storageId, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<byte[]?> GetPasswordAsync(byte[] storageId, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<string?> GetOtpAsync(byte[] storageId, CancellationToken cancellationToken) => throw new NotSupportedException();
}
