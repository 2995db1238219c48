using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.UserActions;

public interface IPasswordInputProvider
{
    /// <summary>
    /// Returns the password as bytes so the buffer can be cleared after typing; null means none
    /// was given.
    /// </summary>
    Task<byte[]?> CollectAsync(AccountRecord account, CancellationToken cancellationToken);
}
