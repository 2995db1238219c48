/*
 * Reads two asynchronous user settings: adding Enter after input, and auto-creating an account
 * when none is found.
 */
namespace SolriRio.UserActions;

public interface ICredentialUserSettings
{
    Task<bool> GetAddEnterAfterInputAsync(CancellationToken cancellationToken);
    Task<bool> GetAutoCreateAccountIfNotFoundAsync(CancellationToken cancellationToken);
}
