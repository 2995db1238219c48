/*
 * Handles one user action for the given foreground app, cancellable through the token.
 */
using Valvavan.ARM;

namespace SolriRio.UserActions;

public interface ICredentialOrchestrator
{
    Task HandleAsync(UserAction action, AppInfo foreground, CancellationToken cancellationToken);
}
