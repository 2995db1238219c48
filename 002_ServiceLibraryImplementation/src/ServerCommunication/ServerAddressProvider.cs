using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Settings.Registry;

namespace ServiceLibrary.Implementation.ServerCommunication
{
    public sealed class ServerAddressProvider : IServerAddressProvider
    {
        public string Address { get; private set; }

        /// <summary>
        /// Reads the saved setting once. An empty Address means that read failed.
        /// </summary>
        public ServerAddressProvider(IServerAddressSetting setting, ILogger<ServerAddressProvider> logger)
        {
            this.Address = setting.GetServerAddress(logger);
        }

        /// <summary>
        /// Changes Address in memory only, without validation or saving the setting.
        /// </summary>
        public void Update(string address)
        {
            this.Address = address;
        }
    }
}
