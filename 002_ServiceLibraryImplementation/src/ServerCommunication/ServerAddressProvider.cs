using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Settings.Registry;

namespace ServiceLibrary.Implementation.ServerCommunication
{
    public sealed class ServerAddressProvider : IServerAddressProvider
    {
        public string Address { get; private set; }

        /// <summary>
        /// Reads the registry once. An empty Address means that read failed.
        /// </summary>
        public ServerAddressProvider(ILogger<ServerAddressProvider> logger)
        {
            this.Address = RegistryServerAddressSetting.GetServerAddress(logger);
        }

        /// <summary>
        /// Changes Address in memory only, without validation or a registry write.
        /// </summary>
        public void Update(string address)
        {
            this.Address = address;
        }
    }
}
