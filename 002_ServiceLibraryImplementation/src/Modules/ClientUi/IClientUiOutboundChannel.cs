/*
 * Contract for the service's side of the Client UI pipe. The Show, Hide, Send and Report methods
 * push prompts and messages out to the UI. The user's PIN, password and account choice come back
 * only through the three events, so a caller that shows one of those prompts must listen to the
 * matching event. TryOfferBindingRetryAsync is the only method that returns an answer directly.
 */
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using ServiceLibrary.Implementation.Modules.CredentialProvider;

namespace ServiceLibrary.Implementation.Modules.ClientUi;

/// <summary>
/// Service-side endpoint of the interactive Client UI pipe.
/// </summary>
internal interface IClientUiOutboundChannel
{
    event EventHandler<ClientUiPinReceivedEventArgs> PinReceived;
    event EventHandler<ClientUiAccountSelectedEventArgs> AccountSelectionReceived;
    event EventHandler<ClientUiPasswordReceivedEventArgs> PasswordReceived;
    Task SendErrorAsync(string message);
    Task SendNotificationAsync(string message, int level, double? closeTimeout);
    Task ReportFailureAsync(string message, NotificationsTypes severity, string title);
    Task ShowPinUiAsync(string notificationId, HwVaultPinPromptPurpose purpose, int minimumPinLength);
    Task HidePinUiAsync(string notificationId);
    Task ShowPasswordUiAsync(string notificationId);
    Task HidePasswordUiAsync(string notificationId);
    Task ShowAccountSelectionAsync(string promptText, IReadOnlyList<AccountListItem> items);
    Task HideAccountSelectionAsync();
    Task ShowBindingPromptAsync(string hwVaultId);
    /// <summary>
    /// Takes an answer window and a cancellation token, so the offer can end without an answer; the
    /// returned bool is the only answer this call gives.
    /// </summary>
    Task<bool> TryOfferBindingRetryAsync(string hwVaultId,
                                         HwVaultBindingOutcome outcome,
                                         TimeSpan answerWindow,
                                         CancellationToken cancellationToken);
    Task CompleteBindingPromptAsync(string hwVaultId, HwVaultBindingOutcome outcome);
}
