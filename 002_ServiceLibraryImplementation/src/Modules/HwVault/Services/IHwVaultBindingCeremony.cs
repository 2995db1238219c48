using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Device;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// The session comes from the caller and stays the caller's to close. Outcomes come back as
    /// values, so callers branch on the result rather than catching.
    /// </summary>
    internal interface IHwVaultBindingCeremony
    {
        /// <summary>
        /// Runs the whole binding ceremony to a reported outcome - never throws for any bind outcome.
        /// Runs the session's <see cref="IHwVaultDevice.ApplyBindGrantAsync"/> itself, between connecting
        /// and the verify exchange: the grant is session state, and the frame order is what keeps every
        /// SDK exchange separated. Leaving the session open and connected afterwards is the caller's
        /// decision
        /// </summary>
        /// <param name="serverUrl">The vault's own server select, resolved before the session exists -
        /// distinct from this desktop's workstation server</param>
        Task<HwVaultBindingOutcome> ExecuteAsync(IHwVaultDevice session, string serverUrl, string token, CancellationToken ct);
    }
}
