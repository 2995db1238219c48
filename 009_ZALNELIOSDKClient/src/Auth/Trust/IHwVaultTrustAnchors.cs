/*
 * Asynchronously supplies a trusted root X.509 certificate, which may be null.
 */
using System.Security.Cryptography.X509Certificates;

namespace ZALNELIO.SDK.Client.Auth.Trust;

public interface IHwVaultTrustAnchors
{
    Task<X509Certificate2?> GetTrustedRootAsync();
}
