/*
 * Supplies the X509Certificate2 that this service presents to authenticate itself.
 */
using System.Security.Cryptography.X509Certificates;

namespace ServiceLibrary.Implementation.ServerCommunication.Authentication
{
    public interface IAuthCertificateProvider
    {
        X509Certificate2 GetAuthenticationCertificate();
    }
}
