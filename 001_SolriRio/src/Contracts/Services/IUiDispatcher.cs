using System;

namespace SolriRio.Contracts.Services
{
    /// <summary>
    /// Executes work on the WinUI UI dispatcher thread.
    /// Use this in services and timers to safely update UI state.
    /// </summary>
    public interface IUiDispatcher
    {
        /// <summary>
        /// Callers should not assume the action has run when this returns.
        /// </summary>
        void Run(Action action);
    }
}
