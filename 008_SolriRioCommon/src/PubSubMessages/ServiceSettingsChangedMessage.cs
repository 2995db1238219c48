namespace SolriRio.Common.PubSubMessages
{
    public class ServiceSettingsChangedMessage
    {
        #region Properties

        public string ServerAddress { get; set; }

        /// <summary>
        /// Gets a value indicating whether app should checks for updates automatically.
        /// </summary>
        public bool AutomaticallyCheckForUpdates { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Both values are stored exactly as passed, and both properties stay settable afterwards.
        /// </summary>
        public ServiceSettingsChangedMessage(string serverAddress, bool automaticallyCheckForUpdates)
        {
            ServerAddress = serverAddress;
            AutomaticallyCheckForUpdates = automaticallyCheckForUpdates;
        }

        #endregion
    }
}
