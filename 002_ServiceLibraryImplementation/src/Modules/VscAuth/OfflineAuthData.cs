/*
 * Plain serializable record of the logon details. OfflineDataEncryption turns it into JSON and
 * encrypts it once per counter. Every string defaults to empty rather than null.
 */
using System;
using System.Security.Cryptography;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    [Serializable]
    internal sealed class OfflineAuthData
    {
        public string MobileDeviceName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string Pin { get; set; } = string.Empty;
        public string VscName { get; set; } = string.Empty;
        public string ReaderName { get; set; } = string.Empty;        
        public string CspName { get; set; } = string.Empty;         
    }
}
