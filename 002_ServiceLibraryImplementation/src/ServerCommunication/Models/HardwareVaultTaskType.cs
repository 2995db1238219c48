namespace ServiceLibrary.Implementation.ServerCommunication.Models
{
    internal static class HardwareVaultTaskType
    {
        /// <summary>
        /// These are wire values; change them only together with the server, since the task type is
        /// matched by these exact strings.
        /// </summary>
        public const string SyncAccount = "sync_account";
        public const string DeleteAccount = "delete_account";
        public const string SyncProfile = "sync_profile";

        /// <summary>
        /// Carries a pairing request, and optionally a profile to install with it
        /// </summary>
        public const string Bind = "bind";

        public const string Wipe = "wipe";
    }
}
