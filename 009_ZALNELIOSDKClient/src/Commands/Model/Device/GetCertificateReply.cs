using System;

namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Result of the device-side GET_CERT chunked command (<c>HKR.md</c> §3.8).
/// The reassembled bytes are the raw DER X.509 certificate the device vends.
/// </summary>
/// <param name="certificateDer">The reassembled DER certificate bytes.</param>
/// <exception cref="ArgumentNullException">
/// Thrown when <paramref name="certificateDer"/> is <c>null</c>.
/// </exception>
public sealed class GetCertificateReply(byte[] certificateDer)
{
    /// <summary>Gets the reassembled DER certificate bytes.</summary>
    public byte[] CertificateDer { get; } = certificateDer ??
                                            throw new ArgumentNullException(nameof(certificateDer));
}
