using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Hotkeys
{
    public interface IGlobalHotkeyRegistration
    {
        /// <summary>Unregisters previous bindings and registers from current effective settings.</summary>
        Task<IReadOnlyDictionary<int, HotkeyBindingError>> ReloadAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Suspend and Resume are meant to be called as a pair.
        /// </summary>
        void Suspend();

        void Resume();
    }
}
