/*
 * Builds the dialogs on request, each from a new view model, and returns them rooted in the main
 * window without showing them. The two confirmation methods are the exception: they show a prompt
 * and return the user's choice. The injected services are only forwarded into the view models that
 * need them, so the factory keeps no per-dialog state. Titles, messages and captions come from
 * localized resource keys. Each dialog it builds goes through Rooted, which reads App.MainWindow,
 * so dialogs can be requested only after the main window and its content exist.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Contracts.Services;
using SolriRio.Helpers;
using SolriRio.Modules.HwVaultWipe;
using SolriRio.Services;
using SolriRio.ViewModels.Dialogs;
using SolriRio.ViewModels.PasswordManager;
using SolriRio.Views.Dialogs;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Modules.DialogFactory
{
    /// <summary>
    /// Creates the app's dialogs with fresh view models, rooted in the main window.
    /// </summary>
    internal sealed class DialogFactory : IDialogFactory
    {
        /// <summary>
        /// These are held only to be passed into the view models the factory builds. The factory
        /// itself calls none of them.
        /// </summary>
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IPasswordSuggestionGenerator _passwordSuggestionGenerator;
        private readonly IOtpQrScanService _otpQrScanService;
        private readonly INotificationsService _notificationsService;
        private readonly IOpenWindowBindingSuggestionRefresher _bindingSuggestionRefresher;
        private readonly IWorkstationHelper _workstationHelper;
        private readonly IWindowsEnvironment _windowsEnvironment;

        /// <summary>
        /// Every dependency is required. A null one throws ArgumentNullException here, at
        /// construction, rather than when a dialog is first built.
        /// </summary>
        public DialogFactory(
            IPubSubPipeClient pubSubPipeClient,
            ILoggerFactory loggerFactory,
            IPasswordSuggestionGenerator passwordSuggestionGenerator,
            IOtpQrScanService otpQrScanService,
            INotificationsService notificationsService,
            IOpenWindowBindingSuggestionRefresher bindingSuggestionRefresher,
            IWorkstationHelper workstationHelper,
            IWindowsEnvironment windowsEnvironment)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _passwordSuggestionGenerator = passwordSuggestionGenerator ?? throw new ArgumentNullException(nameof(passwordSuggestionGenerator));
            _otpQrScanService = otpQrScanService ?? throw new ArgumentNullException(nameof(otpQrScanService));
            _notificationsService = notificationsService ?? throw new ArgumentNullException(nameof(notificationsService));
            _bindingSuggestionRefresher = bindingSuggestionRefresher ?? throw new ArgumentNullException(nameof(bindingSuggestionRefresher));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _windowsEnvironment = windowsEnvironment ?? throw new ArgumentNullException(nameof(windowsEnvironment));
        }

        // The enrollment dialogs are not among the app's files.
        public ContentDialog GetPasswordlessAuthenticatorEnrollmentDialog()
            => throw new NotSupportedException("The passwordless authenticator enrollment dialog is not part of this build.");

        public ContentDialog GetPasswordBasedAuthenticatorEnrollmentDialog()
            => throw new NotSupportedException("The password-based authenticator enrollment dialog is not part of this build.");

        /// <summary>Made on the UI thread, whose dispatcher the view model keeps.</summary>
        public IPasswordAccountDialogAccessor GetPasswordAccountDialog()
            => Rooted(new PasswordAccountDialog(new PasswordAccountDialogViewModel(
                _passwordSuggestionGenerator, _otpQrScanService, _notificationsService, _bindingSuggestionRefresher, _workstationHelper,
                _loggerFactory.CreateLogger<PasswordAccountDialogViewModel>(), _windowsEnvironment)));

        /// <summary>
        /// Builds the dialog but does not show it. Confirming returns ContentDialogResult.Primary
        /// through PrimaryButtonText, while cancelling through CloseButtonText, or pressing Escape,
        /// returns None.
        /// </summary>
        public ContentDialog GetPromptDialog(string title, string message, string confirmButtonText, string cancelButtonText)
        {
            // The message wraps, so long text stays within the dialog's width.
            return Rooted(new ContentDialog
            {
                Title = title,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = confirmButtonText,
                CloseButtonText = cancelButtonText,
            });
        }

        /// <summary>
        /// The title resource is used as a format string with the account name as its single
        /// argument. The dialog is shown at once, and the caller receives only its result.
        /// </summary>
        public async Task<ContentDialogResult> ConfirmDeletePasswordAccountAsync(string accountDisplayName)
        {
            return await GetPromptDialog(
                string.Format(CultureInfo.CurrentUICulture, "PasswordAccountDialog_Delete_Title".Localize(), accountDisplayName),
                "PasswordAccountDialog_Delete_Message".Localize(),
                "PasswordAccountDialog_Delete_Button".Localize(),
                "Button_Cancel".Localize()).ShowAsync();
        }

        /// <summary>
        /// Each call creates a fresh view model and initializes it with the mode and minimum length
        /// before the dialog is built around it. Nothing from an earlier PIN prompt's view model
        /// carries over.
        /// </summary>
        public HwVaultPinDialog GetHwVaultPinDialog(HwVaultPinDialogMode mode, int minimumPinLength)
        {
            var viewModel = new HwVaultPinDialogViewModel();
            viewModel.Initialize(mode, minimumPinLength);
            return Rooted(new HwVaultPinDialog(viewModel));
        }

        /// <summary>
        /// The defaults describe a wipe the user starts on a vault not reached through the dongle.
        /// Any reason other than RequiredForBinding or RequestedByAdministrator falls to the plain
        /// message key.
        /// </summary>
        public async Task<ContentDialogResult> ConfirmWipeHwVaultAsync(
            string deviceDisplayName,
            HwVaultWipeReason reason = HwVaultWipeReason.UserInitiated,
            bool pairedThroughDongle = false)
        {
            // The message key names the reason and, for a vault reached through the dongle, ends with "_Dongle".
            var messageKey = reason switch
            {
                HwVaultWipeReason.RequiredForBinding => "HwVaultWipeDialog_Confirm_Message_Binding",
                HwVaultWipeReason.RequestedByAdministrator => "HwVaultWipeDialog_Confirm_Message_Administrator",
                _ => "HwVaultWipeDialog_Confirm_Message",
            };
            // Appended after the switch, so every reason, including the default, has a dongle
            // variant. For example, RequestedByAdministrator through the dongle gives
            // HwVaultWipeDialog_Confirm_Message_Administrator_Dongle.
            if (pairedThroughDongle)
                messageKey += "_Dongle";

            return await GetPromptDialog(
                string.Format(CultureInfo.CurrentUICulture, "HwVaultWipeDialog_Confirm_Title".Localize(), deviceDisplayName),
                messageKey.Localize(),
                "HwVaultWipeDialog_Confirm_Button".Localize(),
                "Button_Cancel".Localize()).ShowAsync();
        }

        /// <summary>
        /// Takes the same reason and dongle flag as ConfirmWipeHwVaultAsync and passes them to the
        /// view model before the dialog is built, so a caller can give the same pair to both
        /// methods.
        /// </summary>
        public HwVaultWipeDialog GetHwVaultWipeDialog(
            HwVaultWipeReason reason = HwVaultWipeReason.UserInitiated,
            bool pairedThroughDongle = false)
        {
            var viewModel = new HwVaultWipeDialogViewModel();
            viewModel.Initialize(reason, pairedThroughDongle);
            return Rooted(new HwVaultWipeDialog(viewModel));
        }

        /// <summary>
        /// Its view model takes no constructor arguments, so this dialog gets no services from the
        /// factory.
        /// </summary>
        public HwVaultFirmwareUpdateDialog GetHwVaultFirmwareUpdateDialog()
            => Rooted(new HwVaultFirmwareUpdateDialog(new HwVaultFirmwareUpdateDialogViewModel()));

        /// <summary>
        /// Likewise built from a parameterless view model, with no services from the factory.
        /// </summary>
        public HwVaultBindDialog GetHwVaultBindDialog()
            => Rooted(new HwVaultBindDialog(new HwVaultBindDialogViewModel()));

        /// <summary>
        /// The only dialog here whose view model receives the pipe client, along with a logger
        /// created for its type.
        /// </summary>
        public AddDongleDeviceDialog GetAddDongleDeviceDialog()
            => Rooted(new AddDongleDeviceDialog(new AddDongleDeviceDialogViewModel(
                _pubSubPipeClient, _loggerFactory.CreateLogger<AddDongleDeviceDialogViewModel>())));

        /// <summary>
        /// Every dialog built here passes through this method. App.MainWindow and its Content must
        /// already be set, as OnLaunched does, or the dereference throws NullReferenceException.
        /// </summary>
        private static T Rooted<T>(T dialog) where T : ContentDialog
        {
            // A ContentDialog shows only in the XamlRoot of a window.
            dialog.XamlRoot = App.MainWindow.Content.XamlRoot;
            return dialog;
        }
    }
}
