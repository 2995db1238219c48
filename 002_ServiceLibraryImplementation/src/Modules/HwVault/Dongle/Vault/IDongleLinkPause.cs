using System;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// Pausing is asynchronous and cancellable because held link tasks must stand down first;
    /// dispose the scope asynchronously.
    /// </summary>
    internal interface IDongleLinkPause
    {
        /// <summary>
        /// Stands every currently-held link task down and holds the link until the returned scope is
        /// disposed. Abandoning the link does not release its hold, so nothing needs releasing before
        /// the pause can take the dongle
        /// </summary>
        Task<IAsyncDisposable> PauseAsync(CancellationToken cancellationToken);
    }
}
