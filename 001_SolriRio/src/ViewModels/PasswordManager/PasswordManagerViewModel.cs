/*
 * Keeps the Accounts list filled from the vault store through RefreshAsync, and runs add, edit,
 * delete and copy commands against that store. Every command body goes through RunAsync, which
 * logs any exception instead of letting the command fault. Each vault call is wrapped in the
 * reauthentication runner. Add and edit share SaveAsync: it shows the dialog, may change the
 * Windows logon password, saves, and always calls the dialog's OnClose. Delete and every submitted
 * save end with a RefreshAsync, and the _refreshes counter keeps overlapping refreshes from
 * writing stale lists.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using SolriRio.Common.PasswordManager.Storage;
using SolriRio.Contracts.Core;
using SolriRio.Contracts.Services;
using SolriRio.Modules.DialogFactory;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.Services;
using SolriRio.Views.Dialogs;

namespace SolriRio.ViewModels.PasswordManager;

/// <summary>
/// The password manager on the vault page (PasswordManagerControl's DataContext): the accounts of the
/// vault, added and edited through the account dialog, deleted once the user confirms, and their
/// login, password or one-time code copied to the clipboard. An action that meets an ended PIN
/// session asks for the PIN and runs again; a failed action is logged.
/// </summary>
public sealed partial class PasswordManagerViewModel : ObservableObject
{
    /// <summary>The dialog view model's own default avatar.</summary>
    private const string AvatarGradientKey = "PasswordManagerAvatarGradientA";

    private readonly IHwVaultPasswordManagerStore _store;
    private readonly IHwVaultReauthentication _reauthentication;
    private readonly IPasswordAccountDialogFactory _dialogs;
    private readonly IPasswordAccountDialogPresenter _presenter;
    private readonly IClipboardService _clipboard;
    private readonly IAdLogonPasswordChanger _logonPasswordChanger;
    private readonly IWindowsEnvironment _windowsEnvironment;
    private readonly ILogger<PasswordManagerViewModel> _logger;
    /// <summary>
    /// Generation number for RefreshAsync: each call takes the next value and may write Accounts
    /// only if no later call has started while it was awaiting.
    /// </summary>
    private int _refreshes;

    public PasswordManagerViewModel(
        IHwVaultPasswordManagerStore store,
        IHwVaultReauthentication reauthentication,
        IPasswordAccountDialogFactory dialogs,
        IPasswordAccountDialogPresenter presenter,
        IClipboardService clipboard,
        IAdLogonPasswordChanger logonPasswordChanger,
        IWindowsEnvironment windowsEnvironment,
        ILogger<PasswordManagerViewModel> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _reauthentication = reauthentication ?? throw new ArgumentNullException(nameof(reauthentication));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _logonPasswordChanger = logonPasswordChanger ?? throw new ArgumentNullException(nameof(logonPasswordChanger));
        _windowsEnvironment = windowsEnvironment ?? throw new ArgumentNullException(nameof(windowsEnvironment));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The same collection instance is cleared and refilled, never replaced, so bindings to it stay
    /// valid.
    /// </summary>
    public ObservableCollection<PasswordAccountItemViewModel> Accounts { get; } = [];

    /// <summary>
    /// Lists the accounts while the store's vault is available and empties the list otherwise; of
    /// overlapping refreshes the last one fills the list.
    /// </summary>
    public async Task RefreshAsync()
    {
        int refresh = ++_refreshes;
        // Starts empty, so an unavailable vault or a load that throws leaves nothing to add, and
        // the list ends up cleared.
        IReadOnlyList<AccountRecord> records = [];
        try
        {
            if (await _store.GetVaultAvailabilityAsync(CancellationToken.None) == HwVaultStoreAvailability.Available)
                records = await _store.LoadAccountsAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the vault's accounts failed.");
        }

        // Example: refresh 1 takes number 1 and refresh 2 takes number 2. Refresh 1 finishes later
        // and sees _refreshes == 2, so it returns and only refresh 2's records are shown.
        if (refresh != _refreshes)
            return;
        Accounts.Clear();
        foreach (var record in records)
            Accounts.Add(new PasswordAccountItemViewModel(record, AvatarGradientKey));
    }

    [RelayCommand]
    private Task AddAccountAsync() => RunAsync("Adding an account", () =>
    {
        var dialog = _dialogs.GetPasswordAccountDialog();
        // The login suggestions are a snapshot of the usernames in Accounts at the moment the
        // dialog opens.
        dialog.ViewModel.InitializeForCreate(AvatarGradientKey, Logins());
        return SaveAsync(dialog);
    });

    [RelayCommand]
    private Task EditAccountAsync(PasswordAccountItemViewModel account) => RunAsync("Editing an account", () =>
    {
        var dialog = _dialogs.GetPasswordAccountDialog();
        dialog.ViewModel.InitializeForEdit(account, Logins());
        return SaveAsync(dialog);
    });

    [RelayCommand]
    private Task DeleteAccountAsync(PasswordAccountItemViewModel account) => RunAsync("Deleting an account", async () =>
    {
        // Any result other than the primary button leaves the account and the list untouched.
        if (await _dialogs.ConfirmDeletePasswordAccountAsync(account.Name) != ContentDialogResult.Primary)
            return;

        // The reauthentication runner can ask for the PIN and run the delete again; the list is
        // reloaded afterwards so the removed item disappears.
        await _reauthentication.RunAsync(ct => _store.DeleteAccountAsync(account.StorageId, ct), CancellationToken.None);
        await RefreshAsync();
    });

    /// <summary>
    /// The login is copied from the item's own Username, which is empty when the record had no
    /// login, so the vault is not read.
    /// </summary>
    [RelayCommand]
    private Task CopyLoginAsync(PasswordAccountItemViewModel account)
        => RunAsync("Copying a login", () => _clipboard.CopyPlainTextAsync(account.Username));

    [RelayCommand]
    private Task CopyPasswordAsync(PasswordAccountItemViewModel account) => RunAsync("Copying a password", async () =>
    {
        byte[]? password = null;
        // The closure writes the bytes into password. If the runner gives up or the store returns
        // null, it stays null and nothing is copied.
        await _reauthentication.RunAsync(async ct => password = await _store.GetPasswordAsync(account.StorageId, ct), CancellationToken.None);
        if (password is null)
            return;

        try
        {
            await _clipboard.CopyPlainTextAsync(Encoding.UTF8.GetString(password));
        }
        finally
        {
            // The password bytes are zeroed after copying, even when the copy throws.
            Array.Clear(password);
        }
    });

    [RelayCommand]
    private Task CopyOtpAsync(PasswordAccountItemViewModel account) => RunAsync("Copying a one-time code", async () =>
    {
        string? otp = null;
        // Same pattern as the password: otp is set only when the read completes, and a null code
        // copies nothing.
        await _reauthentication.RunAsync(async ct => otp = await _store.GetOtpAsync(account.StorageId, ct), CancellationToken.None);
        if (otp is not null)
            await _clipboard.CopyPlainTextAsync(otp);
    });

    /// <summary>The logins already in the vault, offered in the dialog's login field.</summary>
    private List<string> Logins() => Accounts.Select(a => a.Username).ToList();

    /// <summary>
    /// Shows the dialog and, when the user submits it, saves the account. An edited unlock account
    /// that changes the Windows logon password changes it first, from the stored password; the
    /// account is saved only once that succeeded.
    /// </summary>
    private async Task SaveAsync(IPasswordAccountDialogAccessor dialog)
    {
        // Taken before the try so the finally can close the view model on every path.
        var viewModel = dialog.ViewModel;
        try
        {
            // A cancelled dialog returns here. The finally still runs OnClose, but the
            // RefreshAsync after the try is skipped.
            if (await _presenter.ShowAsync(dialog) != ContentDialogResult.Primary)
                return;

            var request = viewModel.BuildSaveAccountRequest();
            // The logon password is changed only when the user asked for it, the request has a
            // StorageId (an existing account), and it carries a new password. The { } patterns
            // bind those two values only when they are non-null.
            if (viewModel.ChangeLogonPassword && request.StorageId is { } storageId && request.Password is { } password)
            {
                byte[]? oldPassword = null;
                // The runner's false result, when the stored old password could not be read,
                // abandons the whole save, so neither the logon password nor the account changes.
                if (!await _reauthentication.RunAsync(async ct => oldPassword = await _store.GetPasswordAsync(storageId, ct), CancellationToken.None))
                    return;
                try
                {
                    // A null old password from the store is passed as an empty array. If the
                    // change throws, the exception skips the save below and reaches RunAsync.
                    await _logonPasswordChanger.ChangePasswordAsync(_windowsEnvironment.UserDomainName, _windowsEnvironment.UserName,
                        oldPassword ?? [], password, CancellationToken.None);
                }
                finally
                {
                    // The old password bytes are zeroed whether the logon change succeeded or
                    // threw.
                    if (oldPassword is not null)
                        Array.Clear(oldPassword);
                }
            }

            // Saving comes last, so a failed logon change never leaves the vault holding a
            // password that Windows didn't take.
            await _reauthentication.RunAsync(ct => _store.SaveOrUpdateAccountAsync(request, ct), CancellationToken.None);
        }
        finally
        {
            viewModel.OnClose();
        }

        // Reached only after a save attempt that didn't return early or throw.
        await RefreshAsync();
    }

    /// <summary>
    /// Shared wrapper for every command: any exception is logged under the action's name and
    /// swallowed, so no command task faults.
    /// </summary>
    private async Task RunAsync(string action, Func<Task> run)
    {
        try
        {
            await run();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Action} failed.", action);
        }
    }
}
