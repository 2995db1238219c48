/*
 * Supplies the workstation's authentication certificate and keeps its thumbprint under the
 * registry value certificate_thumbprint. A stored thumbprint is looked up with CertificateUtils.
 * When the thumbprint is missing or no longer found, a new self-signed certificate is created and
 * imported into the local machine's personal store, and its thumbprint is written back so later
 * calls find the same certificate.
 */
using Microsoft.Win32;
using ServiceLibrary.Implementation.Utils;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ServiceLibrary.Implementation.ServerCommunication.Authentication
{
    /// <summary>
    /// This class is responsible for providing the authentication certificate
    /// for the workstation. 
    /// </summary>
    internal class AuthCertificateProvider : IAuthCertificateProvider
    {
        /// <summary>
        /// Must be writable, since creating a certificate writes the new thumbprint into it.
        /// </summary>
        private readonly RegistryKey _registryKey;

        public AuthCertificateProvider(RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }

        public X509Certificate2 GetAuthenticationCertificate()
        {
            // A value that is absent or not a string becomes empty or null, and is treated as
            // having no certificate.
            string thumbprint = _registryKey.GetValue("certificate_thumbprint", string.Empty) as string;
            X509Certificate2 cert;
            
            if (string.IsNullOrEmpty(thumbprint))
            {
                cert = CreateNewCertificate();
            }
            else
            {
                cert = CertificateUtils.FindByThumbprint(thumbprint);

                if (cert == null)
                {
                    cert = CreateNewCertificate();
                }
            }

            return cert;
        }

        private X509Certificate2 CreateNewCertificate()
        {
            // Generate random password for PFX file
            var aes = Aes.Create();
            
            aes.GenerateIV();
            aes.GenerateKey();
            
            // The PFX password is 32 random bytes from a new AES key, base64-encoded to 44
            // characters.
            string secret = Convert.ToBase64String(aes.Key);

            // Create self-signed certificate with private key
            byte[] certificateBytes = CertificateUtils.CreateCertificate(secret, "CN=SolriRio App Certificate");

            // Import it to the PC certificate store
            string newThumbprint = CertificateUtils.ImportCertificate(certificateBytes, secret, StoreName.My, StoreLocation.LocalMachine);
            // Loading from the same PFX bytes returns an instance that holds the private key,
            // which AuthTokenProvider needs for signing.
            X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(certificateBytes, secret);

            // Save the thumbprint to the registry
            _registryKey.SetValue("certificate_thumbprint", newThumbprint);

            return cert;
        }
    }
}
