/*
 * Classifies PUK unlock errors, with None for no error and Other as the catch-all.
 */
namespace ZALNELIO.SDK.Client.Commands.Model.Pin;

public enum UnlockPukErrorKind
{
    None,
    PukNotSet,
    PukInvalid,
    PukBlocked,
    NotFullLocked,
    Other
}
