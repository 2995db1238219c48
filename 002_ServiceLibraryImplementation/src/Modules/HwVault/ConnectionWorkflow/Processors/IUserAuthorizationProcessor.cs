using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.ServerCommunication.Models.Response;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

interface IUserAuthorizationProcessor
{
    /// <summary>
    /// Answers the device's user-presence challenge with an on-screen PIN so the
    /// user can authorize a privileged operation. Raises or releases no
    /// workstation-level unlock semantics.
    /// </summary>
    Task AuthorizeUserAsync(
        IHwVaultDevice session,
        string deviceNotificationId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Makes the user set a new PIN when the vault demands a change.
    /// </summary>
    Task ChangeRequiredPinAsync(
        IHwVaultDevice session,
        string deviceNotificationId,
        CancellationToken cancellationToken);
}
