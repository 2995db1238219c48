using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Modules.DialogFactory;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Tasks;

/// <summary>
/// Shows the PIN dialog for one prompt and keeps it open while each valid entry is checked:
/// the check's <see cref="PinCheckResult"/> closes the dialog with the entry (Success), closes it
/// without one (Stop), shows a message (Retry) or moves the dialog to another mode (SwitchTo).
/// </summary>
internal sealed class GetPinProc
{
    private readonly IDialogFactory _dialogFactory;
    private readonly ILogger _logger;
    private readonly ShowHwVaultPinDialogMessage _prompt;
    private readonly Func<PinDialogEntry, CancellationToken, Task<PinCheckResult>>? _serverCheck;

    public GetPinProc(
        IDialogFactory dialogFactory,
        ILogger logger,
        ShowHwVaultPinDialogMessage prompt,
        Func<PinDialogEntry, CancellationToken, Task<PinCheckResult>>? serverCheck)
    {
        _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
        _serverCheck = serverCheck;
    }

    /// <summary>
    /// The accepted entry, or null when the user cancelled or a check answered Stop. Without a
    /// check the first valid entry is accepted. An exception of the check closes the dialog and is
    /// rethrown here.
    /// </summary>
    public async Task<PinDialogEntry?> Run(CancellationToken cancellationToken)
    {
        var dialog = _dialogFactory.GetHwVaultPinDialog(_prompt.Mode, _prompt.MinimumPinLength);
        var viewModel = dialog.ViewModel;
        PinDialogEntry? accepted = null;
        ExceptionDispatchInfo? failure = null;

        // Added after the dialog's own handler, which has already refused an entry that fails
        // validation by setting Cancel.
        async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (args.Cancel || !viewModel.TryGetResultOnPrimaryClick(out var pin, out var currentPin, out _))
                return;

            var entry = new PinDialogEntry(pin, currentPin);
            if (_serverCheck is null)
            {
                accepted = entry;
                return;
            }

            var deferral = args.GetDeferral();
            viewModel.IsBusy = true;
            try
            {
                var result = await _serverCheck(entry, cancellationToken);
                _logger.LogInformation("PIN check for {Prompt} answered {Action}.", _prompt.HwVaultId, result.Action);
                switch (result.Action)
                {
                    case PinCheckAction.Success:
                        accepted = entry;
                        break;
                    case PinCheckAction.Retry:
                        args.Cancel = true;
                        viewModel.ShowError(result.Message);
                        break;
                    case PinCheckAction.SwitchMode:
                        args.Cancel = true;
                        viewModel.SwitchMode(result.Mode, result.MinimumPinLength);
                        break;
                }
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                viewModel.IsBusy = false;
                deferral.Complete();
            }
        }

        // The dialog stays open while an entry is checked; the check ends on the token too.
        void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (viewModel.IsBusy)
                args.Cancel = true;
        }

        dialog.PrimaryButtonClick += OnPrimaryButtonClick;
        dialog.Closing += OnClosing;
        using (cancellationToken.Register(() => dialog.DispatcherQueue.TryEnqueue(dialog.Hide)))
        {
            await dialog.ShowAsync();
        }

        failure?.Throw();
        cancellationToken.ThrowIfCancellationRequested();
        return accepted;
    }
}
