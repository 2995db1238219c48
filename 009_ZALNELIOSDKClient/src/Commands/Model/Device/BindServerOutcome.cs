/*
 * Reports a server bind result as bound, not confirmed or failed.
 */
namespace ZALNELIO.SDK.Client.Commands.Model.Device;

public enum BindServerOutcome
{
    Bound,
    NotConfirmed,
    Failed
}
