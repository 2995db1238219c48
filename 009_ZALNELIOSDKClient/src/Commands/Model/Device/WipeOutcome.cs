/*
 * Reports a wipe result as wiped, not confirmed or failed.
 */
namespace ZALNELIO.SDK.Client.Commands.Model.Device;

public enum WipeOutcome
{
    Wiped,
    NotConfirmed,
    Failed
}
