/*
 * Holds a random provisioning token: 32 bytes from a cryptographic RNG, Base64-encoded into 44
 * characters. The constructor creates the first token, and each GenerateNewProvisioningToken call
 * replaces it and returns the new value.
 */
using ServiceLibrary.Implementation.Utils;
using System;
using System.Security.Cryptography;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal sealed class ProvisioningTokenProvider
    {
        public string ProvisioningToken { get; private set; } = string.Empty;

        public ProvisioningTokenProvider()
        {
            GenerateNewProvisioningToken();
        }

        public string GenerateNewProvisioningToken()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[32];
                rng.GetBytes(bytes);
                ProvisioningToken = Convert.ToBase64String(bytes);
            }

            return ProvisioningToken;
        }
    }
}
