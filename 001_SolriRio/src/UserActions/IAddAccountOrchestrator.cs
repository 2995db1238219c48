/*
 * Handles adding an account for the given foreground app, cancellable through the token.
 */
using Valvavan.ARM;

namespace SolriRio.UserActions;

public interface IAddAccountOrchestrator
{
    Task HandleAsync(AppInfo foreground, CancellationToken cancellationToken);
}
