/*
 * Contract taking the foreground app's info and all account records, returning a read-only list
 * chosen for it.
 */
using System.Collections.Generic;
using SolriRio.Common.PasswordManager.Storage;
using Valvavan.ARM;

namespace SolriRio.Hotkeys;

public interface IHotkeyAccountMatcher
{
    IReadOnlyList<AccountRecord> SelectMatching(
        AppInfo foreground,
        IReadOnlyList<AccountRecord> all);
}
