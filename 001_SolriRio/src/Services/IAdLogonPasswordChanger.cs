/*
 * Changes a domain user's password, taking the old and new passwords as byte arrays.
 */
namespace SolriRio.Services;

public interface IAdLogonPasswordChanger
{
    Task ChangePasswordAsync(string domain, string userName, byte[] oldPassword, byte[] newPassword, CancellationToken cancellationToken);
}
