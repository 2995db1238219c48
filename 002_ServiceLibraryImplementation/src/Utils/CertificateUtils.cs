using System.Security.Cryptography.X509Certificates;

namespace ServiceLibrary.Implementation.Utils
{
    internal static class CertificateUtils
    {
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
