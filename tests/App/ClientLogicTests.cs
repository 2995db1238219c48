/*
 * Tests client rules one at a time: hotkey chord parsing, server-failure text keys, the battery
 * warning flow, the user-action router, vault reauthentication, the PIN-change notifier and the
 * input cache filter. The nested Notes, Title, Router and Vaults classes implement the interfaces
 * these components take and record what they are asked, such as sent notifications, credential
 * runs and prompted devices, so the tests can assert on it. Router and Vaults each pass themselves
 * for several constructor arguments at once.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;
using SolriRio.Common.Enums;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Helpers.ServerFailures;
using SolriRio.Hotkeys;
using SolriRio.Interop;
using SolriRio.Models;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.Modules.HwVaultBattery;
using SolriRio.UserActions;
using Valvavan.ARM;
using Valvavan.ISM;

namespace Security.Tests.App;

public class ClientLogicTests
{
    [Fact]
    public void Hotkey_chord_parses_to_modifiers_and_key_and_a_key_first_chord_fails()
    {
        // A chord with spaces around the plus signs and "Key" after Ctrl still parses to the
        // modifier mask and key code asserted below; putting the key before its modifier makes
        // TryParse return false.
        Assert.True(HotkeyKeystrokeParser.TryParse("Ctrl Key + Shift + K", out var mod, out var vk));
        Assert.Equal((0x6u, 0x4Bu), (mod, vk));
        Assert.False(HotkeyKeystrokeParser.TryParse("K+Ctrl", out _, out _));
    }

    [Fact]
    public void Server_failure_not_approved_is_a_warning_without_title()
    {
        var (title, description, severity) = ServerFailurePresentation.Keys(ServerFailure.NotApproved);
        Assert.Null(title);
        Assert.Equal("ServerAddress_Error_Clarification_NotApproved", description);
        Assert.Equal(ServerFailureSeverity.Warning, severity);
        // NotAuthorized maps to a key named UnauthorizedServer, so key names don't follow the enum
        // member names one to one.
        Assert.Equal("ServerAddress_Error_Clarification_UnauthorizedServer", ServerFailurePresentation.Keys(ServerFailure.NotAuthorized).description);
    }

    [Fact]
    public async Task Battery_warning_comes_once_per_connection_while_low()
    {
        var pipe = new PubSubPipeClient("test-battery");
        var notes = new Notes();
        // The test keeps no reference to the flow; its reactions to the published messages show up
        // in notes.
        _ = new HwVaultBatteryWarningFlow(pipe, notes, new Title(), NullLogger<HwVaultBatteryWarningFlow>.Instance);
        var low = new HwVaultBatteryDto { Percent = 10 };

        // Two warnings are expected from these four messages: the same low reading twice in a row
        // counts once, and the charging reading in between lets the last low reading warn again.
        await pipe.MetaPubSub.Publish(new HwVaultBatteryChangedMessage { DeviceId = "v1", Battery = low });
        await pipe.MetaPubSub.Publish(new HwVaultBatteryChangedMessage { DeviceId = "v1", Battery = low });
        await pipe.MetaPubSub.Publish(new HwVaultBatteryChangedMessage { DeviceId = "v1", Battery = new HwVaultBatteryDto { Percent = 10, Charging = true } });
        await pipe.MetaPubSub.Publish(new HwVaultBatteryChangedMessage { DeviceId = "v1", Battery = low });

        Assert.Equal(2, notes.Sent.Count);
        // The title comes from Title.ForVault, "title " plus the device id.
        Assert.All(notes.Sent, n => Assert.Equal((NotificationsTypes.Warning, "title v1"), (n.Type, n.Title)));
    }

    [Theory]
    [InlineData("elevated")]
    [InlineData("self")]
    [InlineData("novault")]
    public async Task Router_refuses_without_running_the_credential_flow(string refusal)
    {
        // Each case moves one input away from the passing setup of the next test (level 0x2000,
        // process notepad, vault Available): level 0x3000, this test process's own name, or
        // NoVault.
        var router = new Router
        {
            WindowLevel = refusal == "elevated" ? 0x3000u : 0x2000u,
            ProcessName = refusal == "self" ? System.Diagnostics.Process.GetCurrentProcess().ProcessName : "notepad",
            Availability = refusal == "novault" ? HwVaultStoreAvailability.NoVault : HwVaultStoreAvailability.Available,
        };
        await router.Build().HandleAsync(UserAction.InputPassword, CancellationToken.None);

        // CredentialRuns counts calls to Router's credential HandleAsync, so zero shows the router
        // stopped before that flow; the single note must be a warning.
        Assert.Equal(0, router.CredentialRuns);
        Assert.Equal(NotificationsTypes.Warning, Assert.Single(router.Notes.Sent).Type);
    }

    [Fact]
    public async Task Router_runs_the_credential_flow_through_reauthentication()
    {
        // Router's RunAsync awaits the action once and returns true, so a flow run inside
        // reauthentication reaches the counter unchanged.
        var router = new Router { WindowLevel = 0x2000, ProcessName = "notepad", Availability = HwVaultStoreAvailability.Available };
        await router.Build().HandleAsync(UserAction.InputLogin, CancellationToken.None);

        Assert.Equal(1, router.CredentialRuns);
        Assert.Empty(router.Notes.Sent);
    }

    [Fact]
    public async Task Reauthentication_prompts_a_required_pin_change_and_retries_the_action_once()
    {
        var vaults = new Vaults { AuthState = HwVaultAuthStateDto.Authenticated, Result = HwVaultAuthenticationResult.Authenticated };
        int runs = 0;
        // Trace: run 1 throws with pinChangeRequired, the device is prompted, ReauthenticateAsync
        // returns Authenticated, run 2 completes, and RunAsync returns true after exactly one
        // retry.
        bool done = await vaults.Reauthentication().RunAsync(_ => ++runs == 1 ? throw new HwVaultAuthenticationRequiredException(pinChangeRequired: true) : Task.CompletedTask, CancellationToken.None);

        Assert.True(done);
        Assert.Equal(2, runs);
        // Vaults reports the device as Authenticated, so the PinChangeRequired state in the prompt
        // comes from the exception's flag.
        Assert.Equal(HwVaultAuthStateDto.PinChangeRequired, Assert.Single(vaults.Prompted).AuthState);
        Assert.Empty(vaults.Notes.Sent);
    }

    [Fact]
    public async Task Reauthentication_left_unfinished_on_a_blocked_vault_asks_for_the_pin_and_does_not_retry()
    {
        var vaults = new Vaults { AuthState = HwVaultAuthStateDto.BootLocked, Result = HwVaultAuthenticationResult.NotCompleted };
        int runs = 0;
        // Every run throws, and with NotCompleted there is no retry: one run, a false result, and
        // one error note titled with the device name.
        bool done = await vaults.Reauthentication().RunAsync(_ => { runs++; throw new HwVaultAuthenticationRequiredException(); }, CancellationToken.None);

        Assert.False(done);
        Assert.Equal(1, runs);
        // The prompt gets Unauthenticated, not the vault's BootLocked state.
        Assert.Equal(HwVaultAuthStateDto.Unauthenticated, Assert.Single(vaults.Prompted).AuthState);
        var note = Assert.Single(vaults.Notes.Sent);
        Assert.Equal(("Key One", NotificationsTypes.Error), (note.Title, note.Type));
    }

    [Fact]
    public void Pin_change_notice_comes_once_per_entry_into_the_state()
    {
        var vaults = new Vaults { AuthState = HwVaultAuthStateDto.PinChangeRequired };
        // Four Sets after building give two notices: two Sets in a row to PinChangeRequired count
        // as one entry, and returning to it after Authenticated counts as another.
        _ = new HwVaultPinChangeRequiredNotifier(vaults, vaults, vaults.Notes, NullLogger<HwVaultPinChangeRequiredNotifier>.Instance);

        vaults.Set(HwVaultAuthStateDto.PinChangeRequired);
        vaults.Set(HwVaultAuthStateDto.PinChangeRequired);
        vaults.Set(HwVaultAuthStateDto.Authenticated);
        vaults.Set(HwVaultAuthStateDto.PinChangeRequired);

        Assert.Equal(2, vaults.Notes.Sent.Count);
    }

    [Fact]
    public void Input_cache_keeps_edit_and_password_fields_of_other_processes_only()
    {
        // Keeps is true for an edit or a password field in another process, and false for a field
        // that is neither, or for any field of this process, even one that is both.
        Assert.True(InputCache.Keeps(isEdit: true, isPassword: false, processId: 7, ownProcessId: 1));
        Assert.True(InputCache.Keeps(isEdit: false, isPassword: true, processId: 7, ownProcessId: 1));
        Assert.False(InputCache.Keeps(isEdit: false, isPassword: false, processId: 7, ownProcessId: 1));
        Assert.False(InputCache.Keeps(isEdit: true, isPassword: true, processId: 1, ownProcessId: 1));
    }

    /// <summary>
    /// Records every Notify and NotifyWithAction call as (message, title, type); reading
    /// Notifications throws NotSupportedException, so the code under test must not use it.
    /// </summary>
    private sealed class Notes : INotificationsService
    {
        public List<(string Message, string Title, NotificationsTypes Type)> Sent { get; } = [];
        public ReadOnlyObservableCollection<NotificationModel> Notifications => throw new NotSupportedException();
        public Task InitializeAsync() => Task.CompletedTask;
        public void Notify(string message, string title, NotificationsTypes type, string callerFilePath = "", string callerMemberName = "") => Sent.Add((message, title, type));
        public void NotifyWithAction(string message, string title, NotificationsTypes type, string actionContent, string actionArguments, string callerFilePath = "", string callerMemberName = "") => Sent.Add((message, title, type));
        public void ResetNewNotificationsCount() { }
    }

    private sealed class Title : IHwVaultNotificationTitle
    {
        public string ForVault(string windowsDeviceId) => "title " + windowsDeviceId;
        public string ForPrimaryVault() => "title";
    }

    /// <summary>
    /// Implements every interface UserActionRouter takes except notifications, so Build can pass
    /// this object eight times and Notes once. The store's account and password members throw
    /// NotSupportedException, so these tests expect the router to reach only vault availability.
    /// </summary>
    private sealed class Router : IForegroundAppInfoProvider, ICredentialOrchestrator, IAddAccountOrchestrator, IHwVaultPasswordManagerStore,
        IHwVaultReauthentication, IForegroundWindow, IProcessTokenIntegrity, IHwVaultDisplayCatalog
    {
        public uint WindowLevel;
        public string ProcessName = "";
        public HwVaultStoreAvailability Availability;
        public int CredentialRuns;
        public Notes Notes { get; } = new();

        public UserActionRouter Build() => new(this, this, this, this, Notes, this, this, this, this, NullLogger<UserActionRouter>.Instance);

        public Task<AppInfo> GetForegroundAsync(CancellationToken cancellationToken) => Task.FromResult(new AppInfo { ProcessName = ProcessName });
        public Task HandleAsync(UserAction action, AppInfo foreground, CancellationToken cancellationToken) { CredentialRuns++; return Task.CompletedTask; }
        public Task HandleAsync(AppInfo foreground, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<HwVaultStoreAvailability> GetVaultAvailabilityAsync(CancellationToken cancellationToken) => Task.FromResult(Availability);
        public Task<IReadOnlyList<AccountRecord>> LoadAccountsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<AccountRecord> SaveOrUpdateAccountAsync(SaveAccountRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task SetPasswordAsync(byte[] storageId, byte[] password, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task DeleteAccountAsync(byte[] storageId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<byte[]?> GetPasswordAsync(byte[] storageId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<string?> GetOtpAsync(byte[] storageId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public async Task<bool> RunAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken, Func<CancellationToken, Task<bool>>? beforeRetry = null) { await action(cancellationToken); return true; }
        public Task<bool> AuthenticateAsync(CancellationToken cancellationToken) => Task.FromResult(true);
        /// <summary>
        /// Capture and GetProcessId give fixed answers, 42 and process 7. The foreground process's
        /// state uses WindowLevel and sets its third flag only above 0x2000, while the own-process
        /// read always reports 0x2000.
        /// </summary>
        public nint Capture() => 42;
        public int? GetProcessId(nint handle) => 7;
        public Task<bool> RestoreAsync(nint handle, CancellationToken cancellationToken) => Task.FromResult(true);
        public ProcessTokenState? TryReadState() => new ProcessTokenState(0x2000, false, false);
        public ProcessTokenState? TryReadState(int processId) => new ProcessTokenState(WindowLevel, false, WindowLevel > 0x2000);
        public SafeAccessTokenHandle? TryCreateLoweredCopy(uint integrityLevel) => null;
        public T RunImpersonated<T>(SafeAccessTokenHandle token, Func<T> call) => call();
        public IEnumerable<HwVaultDeviceDto> Devices => [];
        public event NotifyCollectionChangedEventHandler? DevicesCollectionChanged { add { } remove { } }
    }
    /// <summary>
    /// Always lists one connected device, v1 named Key One, carrying the current AuthState.
    /// TryGetClient finds nothing, the primary-eligible lookup reports v1, and ReauthenticateAsync
    /// records each prompted device and answers with Result.
    /// </summary>
    private sealed class Vaults : IServiceHwVaultsManager, IHwVaultSessionAccessor, IHwVaultReauthenticationFlow, IHwVaultAuthenticationProgress
    {
        public HwVaultAuthStateDto AuthState;
        public HwVaultAuthenticationResult Result;
        public List<HwVaultDeviceDto> Prompted { get; } = [];
        public Notes Notes { get; } = new();

        /// <summary>
        /// Each call builds a new reauthentication over its own pipe client, with this object for
        /// the three vault arguments.
        /// </summary>
        public HwVaultReauthentication Reauthentication() =>
            new(this, this, this, new PubSubPipeClient("test-reauth"), Notes, NullLogger<HwVaultReauthentication>.Instance);

        public void Set(HwVaultAuthStateDto state)
        {
            AuthState = state;
            // A Reset change tells listeners to reread Devices, which now carry the new state.
            DevicesCollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerable<HwVaultDeviceDto> Devices => [new HwVaultDeviceDto { DeviceId = "v1", DeviceName = "Key One", IsConnected = true, AuthState = AuthState }];
        public event NotifyCollectionChangedEventHandler? DevicesCollectionChanged;
        public bool IsInProgress => false;
        public bool TryGetClient(string hwVaultId, out IHwVaultSessionClient? client) { client = null; return false; }
        public bool TryGetClientForPrimaryEligibleVault(out IHwVaultSessionClient? client, out string? hwVaultId)
        {
            (client, hwVaultId) = (null!, "v1");
            return true;
        }
        public Task<HwVaultAuthenticationResult> ReauthenticateAsync(HwVaultDeviceDto device, IHwVaultSessionClient client, CancellationToken cancellationToken = default)
        {
            Prompted.Add(device);
            return Task.FromResult(Result);
        }
    }
}
