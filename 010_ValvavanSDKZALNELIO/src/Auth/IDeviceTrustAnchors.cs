/*
 * Asynchronously supplies a trusted root certificate, or null when none is available.
 */
using System.Security.Cryptography.X509Certificates;

namespace Valvavan.SDK.ZALNELIO.Auth;

public interface IDeviceTrustAnchors
{
    Task<X509Certificate2?> GetTrustedRootAsync();
}
