using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.UserActions;

public interface IAccountPicker
{
    /// <summary>
    /// Chooses one account when several candidates match; null means no choice was made.
    /// </summary>
    Task<AccountRecord?> PickAsync(IReadOnlyList<AccountRecord> candidates, CancellationToken cancellationToken);
}
