using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// There are three entry points for three stages: a finished run, a failure before the run, and
    /// a device refused before any protocol began. Only the first two are keyed by Windows device
    /// id; the unsupported case has a name only.
    /// </summary>
    internal interface IHwVaultAttemptFailureReporter
    {
        /// <summary>
        /// Converts a finished run into its corpse and parks it where the service's device list can
        /// carry it to the desktop
        /// </summary>
        /// <param name="result">The failed run</param>
        /// <param name="windowsDeviceId">The vault's client-side id, or null/empty when the attempt
        /// never resolved one</param>
        Task ReportRunAsync(Modules.HwVault.ConnectionWorkflow.HwVaultConnectionWorkflowResult result, string windowsDeviceId);

        /// <summary>
        /// Records a corpse for an attempt that failed before the run itself could start - the icon was
        /// clicked without a device in the scan list
        /// </summary>
        Task ReportPreRunAsync(HwVaultPreRunFailure failure, string windowsDeviceId);

        /// <summary>
        /// The scanner found a vault whose firmware is too old to speak to. Parks a corpse carrying no
        /// workflow result, because no protocol flow ever began - `FailureMessages.Resolve` draws the
        /// generic cannot-connect text for `device_unsupported`
        /// </summary>
        Task ReportUnsupportedDeviceAsync(string deviceName);
    }
}
