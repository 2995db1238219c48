/*
 * Kinds of PUK unlock failure; Other covers errors outside the named cases.
 */
namespace Valvavan.SDK.ZALNELIO.Commands.Model;

public enum UnlockPukErrorKind
{
    None          = 0,
    PukNotSet     = 1,
    PukInvalid    = 2,
    PukBlocked    = 3,
    NotFullLocked = 4,
    Other         = 5
}
