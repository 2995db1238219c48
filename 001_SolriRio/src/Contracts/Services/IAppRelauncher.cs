namespace SolriRio.Contracts.Services
{
    /// <summary>
    /// Starting a new instance and exiting the current one are separate steps.
    /// </summary>
    public interface IAppRelauncher
    {
        /// <summary>
        /// Launches a new app instance (caller may then call
        /// <see cref="ExitCurrentInstance"/>).
        /// </summary>
        bool TryStartNewInstance();

        /// <summary>
        /// Call only after TryStartNewInstance returns true, or the app ends with no instance
        /// running.
        /// </summary>
        void ExitCurrentInstance();
    }
}
