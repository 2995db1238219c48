/*
 * Reads presence hold settings from the service and asks whether to hold.
 */
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Modules.PresenceHold;

internal interface IPresenceHoldServiceClient
{
    Task<GetPresenceHoldSettingsReply> GetSettingsAsync();
    Task<bool> ShouldHoldAsync();
}
