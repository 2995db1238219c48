using SolriRio.Common.HwVault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// The outcome of a firmware upload.
/// </summary>
internal sealed record HwVaultFirmwareUpdateResult(
    HwVaultFirmwareUpdateOutcome Outcome,
    string? RunningVersion = null,
    string? Message = null)
{
    /// <summary>Whether the device is confirmed running the intended firmware.</summary>
    public bool IsSuccess => Outcome == HwVaultFirmwareUpdateOutcome.Success;

    /// <summary>
    /// Only success records the running version; the message is left null.
    /// </summary>
    public static HwVaultFirmwareUpdateResult Success(string runningVersion) =>
        new(HwVaultFirmwareUpdateOutcome.Success, runningVersion);

    /// <summary>
    /// Any outcome can be passed in, including Success, and IsSuccess follows the outcome alone.
    /// </summary>
    public static HwVaultFirmwareUpdateResult Fail(HwVaultFirmwareUpdateOutcome outcome, string? message = null) =>
        new(outcome, Message: message);
}
