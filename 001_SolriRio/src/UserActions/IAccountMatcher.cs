/*
 * Picks, from all stored account records, the ones that match the foreground app's info.
 */
using Valvavan.ARM;
using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.UserActions;

public interface IAccountMatcher
{
    IReadOnlyList<AccountMatch> SelectMatching(AppInfo foreground, IReadOnlyList<AccountRecord> all);
}
