using HwVaultSim;
using ManagementServer;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml.Controls;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Core.Modules.ServiceProxy;
using SolriRio.Modules.DialogFactory;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.ViewModels.PasswordManager;
using SolriRio.Views.Dialogs;
using ZALNELIO.FwUpdate;

namespace Security.Tests.App;

/// <summary>
/// Shares the "service pipe" collection, so this host never runs in parallel with the other service
/// hosts.
/// </summary>
[Collection("service pipe")]
public class PasswordManagerStoreTests
{
    [Fact]
    public async Task The_password_manager_adds_an_account_through_the_dialog_to_the_simulated_vault_copies_its_password_and_deletes_it()
    {
        await using var server = await StandInServer.StartAsync();
        // The vault is assigned to "ann", the same user name the workstation logs on with later.
        server.AssignVault("HK5SIM0001", "ann", "ann@corp.example");
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        StandIns.Join(host, workstation, server.Address.ToString());
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        // The desktop as the app joins it (App's registrations), with the user at the account dialog, the delete
        // prompt and the clipboard, on the same simulated workstation.
        var user = new User();
        // These registrations put the test's objects in place of the desktop's workstation helper,
        // dialogs, clipboard and reauthentication flow, so no UI is shown.
        using var desktop = DesktopHost.Build(services =>
        {
            services.AddSingleton<IWorkstationHelper>(workstation);
            services.AddSingleton<IPasswordAccountDialogFactory>(user);
            services.AddSingleton<IPasswordAccountDialogPresenter>(user);
            services.AddSingleton<IClipboardService>(user);
            services.AddSingleton<IHwVaultReauthenticationFlow>(new Flows());
        });
        // User calls this on each dialog request, so each dialog view model is resolved from the
        // desktop's own container.
        user.NewDialog = desktop.Services.GetRequiredService<PasswordAccountDialogViewModel>;
        var pipeClient = desktop.Services.GetRequiredService<PubSubPipeClient>();
        var registry = desktop.Services.GetRequiredService<IHwVaultRegistry>();
        var accessor = desktop.Services.GetRequiredService<IHwVaultSessionAccessor>();
        var store = desktop.Services.GetRequiredService<IHwVaultPasswordManagerStore>();
        // The user's PIN dialog: sets the vault's PIN.
        pipeClient.MetaPubSub.Subscribe<ShowHwVaultPinDialogMessage>(m => pipeClient.PublishOnServer(new HwVaultPinDialogCompletedMessage(m.HwVaultId, "2468")));
        // The handler only fires once the subscription is also registered on the server; both
        // steps are needed for the service's PIN request to reach it.
        await pipeClient.TrySubscribeOnServer<ShowHwVaultPinDialogMessage>();
        // Completed by the service's finished-main-flow message; the wait below is capped at 30
        // seconds.
        var finished = new TaskCompletionSource();
        pipeClient.MetaPubSub.Subscribe<HwVaultDeviceFinishedMainFlowMessage>(_ => { finished.TrySetResult(); return Task.CompletedTask; });
        await pipeClient.TrySubscribeOnServer<HwVaultDeviceFinishedMainFlowMessage>();
        // Connecting the proxy to the service is what makes the vault appear in the registry.
        await desktop.Services.GetRequiredService<IServiceProxy>().InitializeAsync();
        Assert.True(await Wait.Until(() => registry.GetSnapshot().Any(d => d.IsConnected)));
        // Single throws unless exactly one vault is registered.
        var deviceId = registry.GetSnapshot().Single().DeviceId;

        // Connected while nobody is logged on, the vault is not brought up.
        Assert.Equal(HwVaultStoreAvailability.NoVault, await store.GetVaultAvailabilityAsync(default));

        // The user logs on and presses the vault's Connect button; the service brings the vault up,
        // asking the desktop for a new PIN.
        workstation.Logon("ann", "corp", UnlockAccountType.Local);
        // Stands in for the user pressing the vault's Connect button.
        await pipeClient.PublishOnServer(new StartHwVaultPairedConnectionMessage(deviceId));
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The accessor only yields a client after the flow has brought the vault up.
        Assert.True(await Wait.Until(() => accessor.TryGetClientForPrimaryEligibleVault(out _, out _)));
        Assert.Equal(HwVaultStoreAvailability.Available, await store.GetVaultAvailabilityAsync(default));

        // The vault page's password manager.
        var manager = desktop.Services.GetRequiredService<PasswordManagerViewModel>();
        // Starts from an empty list, so the single account below is the one the dialog adds.
        await manager.RefreshAsync();
        Assert.Empty(manager.Accounts);

        // Runs User.GetPasswordAccountDialog and then ShowAsync, which fills the fields and
        // returns Primary.
        await manager.AddAccountCommand.ExecuteAsync(null);
        var account = Assert.Single(manager.Accounts);
        Assert.Equal(("Mail", "me@example.com"), (account.Name, account.Username));
        Assert.Contains("mail.example.com", account.Urls);

        // The password read from the vault is passed to the clipboard service, which here is
        // User.Clipboard.
        await manager.CopyPasswordCommand.ExecuteAsync(account);
        Assert.Equal("s3cret!", user.Clipboard);

        await manager.DeleteAccountCommand.ExecuteAsync(account);
        // The delete prompt received the account's display name.
        Assert.Equal("Mail", user.ConfirmedDelete);
        Assert.Empty(manager.Accounts);
        // Checked against the store itself, not only the view model's list.
        Assert.Empty(await store.LoadAccountsAsync(default));

        await host.StopAsync();
    }

    /// <summary>The user at the account dialog (typing as the dialog view binds) and the delete prompt; the clipboard.</summary>
    private sealed class User : IPasswordAccountDialogFactory, IPasswordAccountDialogPresenter, IPasswordAccountDialogAccessor, IClipboardService
    {
        /// <summary>
        /// Record what the view model handed to the clipboard and to the delete prompt.
        /// </summary>
        public string? Clipboard, ConfirmedDelete;
        /// <summary>
        /// Assigned after the desktop is built, before any dialog is requested.
        /// </summary>
        public Func<PasswordAccountDialogViewModel> NewDialog = null!;

        public PasswordAccountDialogViewModel ViewModel { get; private set; } = null!;

        /// <summary>
        /// Each call replaces ViewModel with a fresh dialog and returns this object as the
        /// accessor, so ShowAsync works on that same view model.
        /// </summary>
        public IPasswordAccountDialogAccessor GetPasswordAccountDialog()
        {
            ViewModel = NewDialog();
            return this;
        }

        public async Task<ContentDialogResult> ShowAsync(IPasswordAccountDialogAccessor accessor)
        {
            var dialog = accessor.ViewModel;
            dialog.AccountName = "Mail";
            dialog.Login = "me@example.com";
            dialog.Password = "s3cret!";
            // "Custom..." ends the website list once the suggestions are in; it opens a row to type the address into.
            await dialog.RefreshSuggestionsAsync();
            dialog.SelectedWebsiteToAdd = dialog.SuggestedWebsites[^1];
            // Single throws unless selecting the last suggestion left exactly one binding row.
            dialog.Bindings.Single().EditText = "https://mail.example.com/inbox";
            // The dialog's primary button.
            return dialog.ValidateForSubmit() ? ContentDialogResult.Primary : ContentDialogResult.None;
        }

        /// <summary>
        /// Always confirms, as if the user pressed the primary button.
        /// </summary>
        public Task<ContentDialogResult> ConfirmDeletePasswordAccountAsync(string accountDisplayName)
        {
            ConfirmedDelete = accountDisplayName;
            return Task.FromResult(ContentDialogResult.Primary);
        }

        /// <summary>
        /// Keeps the plain text so the test can compare it.
        /// </summary>
        public Task CopyPlainTextAsync(string text, CancellationToken cancellationToken = default)
        {
            Clipboard = text;
            return Task.CompletedTask;
        }
    }
}
