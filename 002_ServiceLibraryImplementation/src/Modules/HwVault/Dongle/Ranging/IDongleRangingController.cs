namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ranging
{
    /// <summary>
    /// Owns ranging between the connected dongle and tracked vaults. Starting resumes ranging toward a
    /// vault left ranging when its workstation last exited; stopping abandons any sweep in flight
    /// </summary>
    internal interface IDongleRangingController
    {
        /// <summary>
        /// Start returns void, so a caller cannot await the ranging it resumes.
        /// </summary>
        void Start();
        void Stop();
    }
}
