/*
 * Contract for reading effective hotkey settings and their resolved bindings, and for saving
 * settings, each call asynchronous and cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Hotkeys
{
    /// <summary>
    /// Supplies effective hotkey settings.
    /// </summary>
    public interface IHotkeySettingsProvider
    {
        Task<HotkeySettings> GetEffectiveSettingsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Yields resolved bindings as a read-only list, separate from the raw settings.
        /// </summary>
        Task<IReadOnlyList<ResolvedHotkeyBinding>> GetResolvedBindingsAsync(CancellationToken cancellationToken);

        Task SaveSettingsAsync(HotkeySettings settings, CancellationToken cancellationToken);
    }
}
