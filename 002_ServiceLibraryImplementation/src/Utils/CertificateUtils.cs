using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ServiceLibrary.Implementation.Utils
{
    internal static class CertificateUtils
    {
        /// <summary>
        /// The certificate with this thumbprint in LocalMachine\My, or null.
        /// </summary>
        public static X509Certificate2? FindByThumbprint(string thumbprint)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// A self-signed RSA certificate with its private key, as PFX bytes under <paramref name="password"/>.
        /// </summary>
        public static byte[] CreateCertificate(string password, string subject)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            return cert.Export(X509ContentType.Pfx, password);
        }

        /// <summary>
        /// Imports the PFX with its key kept in the machine's key store; returns the thumbprint.
        /// </summary>
        public static string ImportCertificate(byte[] pfx, string password, StoreName storeName, StoreLocation storeLocation)
        {
            var flags = X509KeyStorageFlags.PersistKeySet | (storeLocation == StoreLocation.LocalMachine ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet);
            using var cert = X509CertificateLoader.LoadPkcs12(pfx, password, flags);
            using var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            return cert.Thumbprint;
        }

        /// <summary>
        /// RSA PKCS#1 v1.5 signature over SHA-256 with the certificate's private key.
        /// </summary>
        public static byte[] SignData(X509Certificate2 cert, byte[] data)
        {
            using var rsa = cert.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
            return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Adds a public certificate, given as PEM or as base64 DER, to the store.
        /// </summary>
        public static void ImportCertificate(string certificate, StoreName storeName, StoreLocation storeLocation)
        {
            using var cert = certificate.Contains("-----BEGIN", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(certificate)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
            using var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
        }
    }
}
