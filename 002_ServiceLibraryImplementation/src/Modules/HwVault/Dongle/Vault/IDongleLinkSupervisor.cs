namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    /// <summary>
    /// Connects and re-connects tracked vaults over the dongle, and fills toward its ceiling. Hides the
    /// seam link loss the moment it happens rather than after a dead link is noticed, and replaces the
    /// foreground client's title-bar prompts: once the dongle holds the link, Windows releases the
    /// vault and the next Unlock re-establishes it
    /// </summary>
    internal interface IDongleLinkSupervisor
    {
        /// <summary>
        /// Start and Stop return void, so the supervisor's connecting work runs beyond the call and
        /// is not awaited.
        /// </summary>
        void Start();
        void Stop();
    }
}
