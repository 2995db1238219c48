using ZALNELIO.SDK.Client.Device;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// IsResetRequired is synchronous and decides whether to ask at all; TryRequestResetAsync does
    /// the asking. The request has three results: true to proceed, false when the user left and
    /// nothing should be reported, and an exception for a decline, which ends the bind as a
    /// failure.
    /// </summary>
    internal interface IHwVaultBindingResetGate
    {
        /// <summary>
        /// Whether the vault's mandated battery reset is still owed. False once the firmware reports a
        /// reset instant - the same check the prerun completion criteria already applies, so a gate and
        /// the prerun that raised the request can only disagree over an unreadable property, where this
        /// fails closed instead of asking again
        /// </summary>
        bool IsResetRequired(IHwVaultDevice device);

        /// <summary>
        /// Asks the user before anything is transferred. True only on an affirmative answer received
        /// while a session is open. A declined dialog throws rather than returning false - a declined
        /// confirmation is a user choice, and the bind finishes as a failure. Returning false is
        /// reserved for the one answer that cannot be given: the user left the page first. That stays
        /// silent rather than reporting a wrong failure onto a corpse nobody is looking at, and stays
        /// distinguishable from throwing. Never throws for the cancelled-dialog case itself, which is
        /// routed the same way as a cancelled wait; only the ceremony's own execution failure detail
        /// continues to bypass this differentiation, as noted where that detail is captured
        /// </summary>
        Task<bool> TryRequestResetAsync(IHwVaultDevice device);
    }
}
