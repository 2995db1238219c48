/*
 * Why a PIN entry was refused by lock state; None means no lockout.
 */
namespace Valvavan.SDK.ZALNELIO.Commands.Model;

public enum EnterPinLockoutKind
{
    None           = 0,
    BootLocked     = 1,
    FullLocked     = 2,
    Uninitialized  = 3
}
