using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    [Serializable]
    internal sealed class ProtectedOfflineAuthDataEntry
    {
        public int Counter { get; set; }

        /// <summary>
        /// Contains a TPM_Blob (TPM-encoded public and private blobs)
        /// </summary>
        public byte[] ProtectedBlob1 { get; set; }

        /// <summary>
        /// Holds the login data JSON encrypted with the AES key sealed in ProtectedBlob1.
        /// </summary>
        public byte[] ProtectedBlob2 { get; set; }
    }
}
