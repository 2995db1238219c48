/*
 * Contract for UI prompts that wait for the user. The Get and Select methods return the user's
 * answer as the task result. Each prompt is bounded by a timeout in milliseconds and by an
 * optional cancellation token. The Send and Report methods, the Hide methods and the binding
 * prompt methods match those of the outbound channel.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using ServiceLibrary.Implementation.Modules.CredentialProvider;

namespace ServiceLibrary.Implementation.Modules.ClientUi
{
    interface IClientUiProxyManager
    {
        Task SendErrorAsync(string message);
        Task SendNotificationAsync(string message, int level = 2, double? closeTimeout = null);
        Task ReportFailureAsync(string message, NotificationsTypes severity, string title);

        Task<string> GetPinAsync(string notificationId, int timeoutMilliseconds, HwVaultPinPromptPurpose purpose, int minimumPinLength, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns both the current PIN and the new PIN in one ClientUiPinChangeAnswer, from a
        /// single prompt call.
        /// </summary>
        Task<ClientUiPinChangeAnswer> GetCurrentAndNewPinAsync(string notificationId, int timeoutMilliseconds, int minimumPinLength, CancellationToken cancellationToken = default);
        Task HidePinUiAsync(string notificationId);

        Task<string> GetPasswordAsync(string notificationId, int timeoutMilliseconds, CancellationToken cancellationToken = default);

        Task<string> SelectAccountAsync(string promptText, IReadOnlyList<AccountListItem> items, int timeoutMilliseconds, CancellationToken cancellationToken = default);
        Task HideAccountSelectionAsync();

        Task ShowBindingPromptAsync(string hwVaultId);

        /// <summary>
        /// The answer window here is a TimeSpan, unlike the millisecond timeouts of the prompt
        /// methods.
        /// </summary>
        Task<bool> TryOfferBindingRetryAsync(string hwVaultId,
                                             HwVaultBindingOutcome outcome,
                                             TimeSpan answerWindow,
                                             CancellationToken cancellationToken = default);

        Task CompleteBindingPromptAsync(string hwVaultId, HwVaultBindingOutcome outcome);
    }
}
