/*
 * Immutable outcome of the client's report on a connection: accepted, rejected or no verdict. Only
 * the rejected factory sets an error code.
 */
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow
{
    /// <summary>
    /// What the client's verdict on the connection amounted to.
    /// </summary>
    internal sealed record HwVaultStatusReportOutcome
    {
        public static HwVaultStatusReportOutcome Accepted { get; } =
            new() { Verdict = HwVaultStatusReportVerdict.Accepted };

        public static HwVaultStatusReportOutcome NoVerdict { get; } =
            new() { Verdict = HwVaultStatusReportVerdict.NoVerdict };

        public static HwVaultStatusReportOutcome RejectedWith(string errorCode) =>
            new() { Verdict = HwVaultStatusReportVerdict.Rejected, ErrorCode = errorCode };

        /// <summary>
        /// Required, so every instance, including the shared ones above, must set a verdict when it
        /// is created.
        /// </summary>
        public required HwVaultStatusReportVerdict Verdict { get; init; }

        /// <summary>
        /// Empty rather than null by default, so Accepted and NoVerdict carry an empty string.
        /// </summary>
        public string ErrorCode { get; init; } = string.Empty;
    }
}
