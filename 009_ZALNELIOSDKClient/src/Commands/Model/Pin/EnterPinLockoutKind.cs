/*
 * Classifies PIN entry lockout as none, boot or full lock, uninitialized, or change required.
 */
namespace ZALNELIO.SDK.Client.Commands.Model.Pin;

public enum EnterPinLockoutKind
{
    None,
    BootLocked,
    FullLocked,
    Uninitialized,
    ChangeRequired
}
