// Stand-in for the vault maker's device root: the certificate authority that gives each vault, when it is made, an
// X.509 certificate for the key that signs its device-info record. A self-signed P-256 CA; StandIn is the root the
// service's launcher trusts. As IHwVaultTrustAnchors it hands its root to an SDK built without the service.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZALNELIO.SDK.Client.Auth.Trust;

namespace HwVaultSim;

public sealed class VaultRoot : IHwVaultTrustAnchors
{
    private static readonly DateTimeOffset NotBefore = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero), NotAfter = NotBefore.AddYears(40);

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 _certificate;

    public VaultRoot(string subject)
    {
        var request = new CertificateRequest(subject, _key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        _certificate = request.CreateSelfSigned(NotBefore, NotAfter);
    }

    /// <summary>The root that issues every simulated vault's certificate unless the vault is given another.</summary>
    public static VaultRoot StandIn { get; } = new("CN=Stand-in vault root");

    /// <summary>The root certificate (no key), PEM-encoded.</summary>
    public string Pem => _certificate.ExportCertificatePem();

    public Task<X509Certificate2?> GetTrustedRootAsync() =>
        Task.FromResult<X509Certificate2?>(X509CertificateLoader.LoadCertificate(_certificate.RawData));

    /// <summary>The DER certificate of a vault's key, its serial number as the subject, signed by this root.</summary>
    internal byte[] Issue(string serialNumber, ECDsa vaultKey)
    {
        var request = new CertificateRequest($"CN={serialNumber}", vaultKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        using X509Certificate2 issued = request.Create(_certificate, NotBefore, NotAfter, RandomNumberGenerator.GetBytes(8));
        return issued.RawData;
    }
}
