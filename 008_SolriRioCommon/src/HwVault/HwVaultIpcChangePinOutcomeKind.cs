/*
 * PIN change results, with Success as zero and then the rejection, lock and failure cases.
 */
namespace SolriRio.Common.HwVault;

public enum HwVaultIpcChangePinOutcomeKind
{
    Success,
    NewPinRejected,
    WrongCurrentPin,
    BootLocked,
    FullLocked,
    Failed,
}
