using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Device;
using System;
using System.Threading;
using System.Threading.Tasks;
using WipeTaskResponse = ServiceLibrary.Implementation.ServerCommunication.Models.HardwareVaultTaskResponse;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Callers need catch only cancellation; every other wipe result, success or failure, arrives
    /// as the returned outcome.
    /// </summary>
    internal interface IHwVaultServerWipeProcessor
    {
        /// <summary>
        /// Runs the server-initiated wipe flow to a reported outcome. Never throws for any wipe
        /// outcome - only <see cref="OperationCanceledException"/> escapes, and only when
        /// <paramref name="ct"/> is what stopped it
        /// </summary>
        Task<HwVaultServerWipeOutcome> RunAsync(IHwVaultDevice device, WipeTaskResponse wipeTask, CancellationToken ct);
    }
}
