/*
 * Contract for asynchronously choosing one account from candidates; the implementation here yields
 * null when none is chosen.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.Hotkeys;

public interface IHotkeyAccountPicker
{
    Task<AccountRecord?> PickAsync(
        IReadOnlyList<AccountRecord> candidates,
        CancellationToken cancellationToken);
}
