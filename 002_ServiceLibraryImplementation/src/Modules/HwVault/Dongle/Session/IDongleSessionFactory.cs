namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session
{
    /// <summary>
    /// Builds sessions to a port's dongle firmware, so the host is not tied to one implementation
    /// </summary>
    public interface IDongleSessionFactory
    {
        /// <summary>
        /// A dongle is exclusive equipment, like a vault, so a second handle to the same port would
        /// answer every command twice and is taken from nothing else
        /// </summary>
        ZALNELIO.SDK.Client.Connection.Dongle.Session.DongleSession Create(string portName);
    }
}
