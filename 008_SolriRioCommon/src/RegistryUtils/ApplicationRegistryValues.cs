namespace SolriRio.Common.RegistryUtils
{
    public static class ApplicationRegistryValues
    {
        /// <summary>
        /// These strings are registry value names. Renaming one orphans data already written under
        /// the old name.
        /// </summary>
        public const string CERTIFICATE_THUMBPRINT = "certificate_thumbprint";

        public const string WORKSTATION_ID = "id";

        // Used in TPM mode only.
        public const string TPM_ROOTKEYHANDLE = "nvkh";

        public const string SERVER_ADDRESS = "client_server_address";

        /// <summary>
        /// Application localization language as specified in RFC 4646.
        /// </summary>
        public const string LANGUAGE = "culture";

        /// <summary>
        /// Read by AppModeProvider as a DWORD; only the value 1 selects Full.
        /// </summary>
        public const string APP_MODE = "app_mode";

        // Machine-wide hardware-vault firmware stage.
        public const string FIRMWARE_RELEASE_STAGE = "firmware_release_stage";
    }
}
