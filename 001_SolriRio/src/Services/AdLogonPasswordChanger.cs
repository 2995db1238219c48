/*
 * Changes a domain account's password on a thread-pool task. It opens a domain context, looks the
 * account up by SAM account name, and calls ChangePassword with both passwords decoded from UTF-8
 * bytes, then logs success.
 */
using System.DirectoryServices.AccountManagement;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SolriRio.Services;

/// <summary>
/// Changes the password of a domain AD logon user via <see cref="PrincipalContext"/>.
/// </summary>
internal sealed class AdLogonPasswordChanger : IAdLogonPasswordChanger
{
    private readonly ILogger<AdLogonPasswordChanger> _logger;

    public AdLogonPasswordChanger(ILogger<AdLogonPasswordChanger> logger)
    {
        _logger = logger;
    }

    public Task ChangePasswordAsync(string domain, string userName, byte[] oldPassword, byte[] newPassword,
        CancellationToken cancellationToken)
    {
        // The token only stops the work from starting; once running, the lookup and change are not
        // cancelled.
        return Task.Run(() =>
        {
            // A missing account throws inside the task, so the returned task faults instead of the
            // call throwing.
            using (var ctx = new PrincipalContext(ContextType.Domain, domain))
            using (var user = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, userName)
                              ?? throw new InvalidOperationException(
                                  $"Domain user '{userName}' not found in '{domain}'."))
            {
                user.ChangePassword(Encoding.UTF8.GetString(oldPassword), Encoding.UTF8.GetString(newPassword));
                _logger.LogInformation("Domain password changed successfully for user '{UserName}' in '{Domain}'.",
                    userName, domain);
            }
        }, cancellationToken);
    }
}
