using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// The wait has no timeout of its own, so pass a token that can end it.
    /// </summary>
    internal interface IHwVaultPinChanger
    {
        /// <summary>
        /// Runs the vault's pin change flow to a settled SDK proposal, indefinite-wait until then
        /// </summary>
        Task<ChangePinResult> ChangeAsync(IHwVaultDevice device, string currentPin, string newPin, CancellationToken cancellationToken);
    }
}
