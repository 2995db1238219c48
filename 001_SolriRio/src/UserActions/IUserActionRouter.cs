/*
 * Takes one user action to handle, cancellable through the given token.
 */
namespace SolriRio.UserActions;

public interface IUserActionRouter
{
    Task HandleAsync(UserAction action, CancellationToken cancellationToken);
}
