using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using SolriRio.Contracts.Core;
using SolriRio.Modules.DialogFactory;
using SolriRio.Modules.HwVaultAuthentication;
using Valvavan.ARM;

namespace SolriRio.UserActions;

/// <summary>
/// Opens the account dialog pre-filled for the foreground app and saves the account the user adds
/// to the vault's store. Its callers do not await it, so its failures end here, logged.
/// </summary>
public sealed class AddAccountOrchestrator : IAddAccountOrchestrator
{
    /// <summary>The dialog view model's own default avatar.</summary>
    private const string AvatarGradientKey = "PasswordManagerAvatarGradientA";

    private readonly IPasswordAccountDialogFactory _dialogFactory;
    private readonly IPasswordAccountDialogPresenter _presenter;
    private readonly IHwVaultPasswordManagerStore _store;
    private readonly IHwVaultReauthentication _reauthentication;
    private readonly ILogger<AddAccountOrchestrator> _logger;

    public AddAccountOrchestrator(
        IPasswordAccountDialogFactory dialogFactory,
        IPasswordAccountDialogPresenter presenter,
        IHwVaultPasswordManagerStore store,
        IHwVaultReauthentication reauthentication,
        ILogger<AddAccountOrchestrator> logger)
    {
        _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _reauthentication = reauthentication ?? throw new ArgumentNullException(nameof(reauthentication));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Never throws. Cancellation ends silently and any other failure, including one building the
    /// dialog, is logged.
    /// </summary>
    public async Task HandleAsync(AppInfo foreground, CancellationToken cancellationToken)
    {
        try
        {
            var dialog = _dialogFactory.GetPasswordAccountDialog();
            var viewModel = dialog.ViewModel;
            viewModel.InitializeForCreate(AvatarGradientKey, foreground: foreground);
            try
            {
                // Any result but Primary, such as a cancel or a closed dialog, saves nothing.
                if (await _presenter.ShowAsync(dialog) != ContentDialogResult.Primary)
                    return;

                var request = viewModel.BuildSaveAccountRequest();
                // The save runs inside the reauthentication, and the store gets the token that
                // reauthentication hands it. A cancellation here ends in the silent catch below.
                await _reauthentication.RunAsync(ct => _store.SaveOrUpdateAccountAsync(request, ct), cancellationToken);
            }
            finally
            {
                // Runs whether the dialog was dismissed or the save succeeded, failed or was
                // cancelled.
                viewModel.OnClose();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not reported.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Adding an account for the foreground app failed.");
        }
    }
}
