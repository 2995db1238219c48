/*
 * Contract that asynchronously collects password bytes for an account; the overlay implementation
 * returns null on early cancellation.
 */
using SolriRio.Common.PasswordManager.Storage;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Hotkeys;

public interface IHotkeyPasswordInputProvider
{
    Task<byte[]?> CollectAsync(
        AccountRecord account,
        CancellationToken cancellationToken);
}
