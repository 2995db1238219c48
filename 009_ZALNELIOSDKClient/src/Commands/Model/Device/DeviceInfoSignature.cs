using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Framing and verification for the optional signature of the
/// GET_DEVICE_INFO record (<c>HKR.md</c> §3.1).
///
/// <para>The record has the form
/// <c>[sig_len:u8][signature:sig_len][signed_bytes]</c>.
/// <c>sig_len == 64</c> is the only signed form (raw IEEE-P1363 r||s over
/// the signed bytes); <c>sig_len == 0</c> carries no signature and the
/// <c>signed_bytes</c> alone are the complete opaque blob.</para>
///
/// <para>Only the signature is checked here; establishing that the key or
/// certificate belongs to a trusted device (chain, EKU, revocation) is the
/// caller's job.</para>
/// </summary>
public static class DeviceInfoSignature
{
    /// <summary>Signature length for the only signed form (64-byte
    /// P1363 r||s).</summary>
    public const int SignatureSize = 64;

    /// <summary>
    /// Splits a serial record into the optional signature and the signed
    /// bytes. <paramref name="signature"/> /
    /// <paramref name="signedBytes"/> are views into <paramref name="data"/>,
    /// valid only while it is not mutated.
    /// </summary>
    /// <returns><c>false</c> when the record is malformed: empty, an unknown
    /// <c>sig_len</c>, or one that runs past the end of
    /// <paramref name="data"/>.</returns>
    public static bool TrySplit(
        ReadOnlySpan<byte> data,
        out ReadOnlySpan<byte> signature,
        out ReadOnlySpan<byte> signedBytes)
    {
        signature = default;
        signedBytes = default;
        // An empty record has no sig_len byte at all, so it counts as malformed rather than
        // unsigned.
        if (data.Length < 1)
        {
            return false;
        }

        byte sigLen = data[0];
        // Any sig_len other than 0 or 64 is rejected before the length check, so, for example, 32
        // fails even when enough bytes follow.
        if (sigLen != 0 && sigLen != SignatureSize)
        {
            return false;
        }

        // Example: sig_len 64 needs at least 65 bytes. With exactly 65, signedBytes is empty but
        // the split still succeeds.
        if (data.Length < 1 + sigLen)
        {
            return false;
        }

        signature = data.Slice(1, sigLen);
        // With sig_len 0, signedBytes is everything after the first byte, and signature is an
        // empty span.
        signedBytes = data.Slice(1 + sigLen);
        return true;
    }

    /// <summary>
    /// Verifies a serial record against a public key taken from a trusted
    /// source. The signature is IEEE-P1363 r||s over SHA-256 of the signed
    /// bytes, checked with <see cref="HashAlgorithmName.SHA256"/> and
    /// <see cref="DSASignatureFormat.IeeeP1363FixedFieldConcatenation"/>.
    /// Does no chain, EKU, or revocation work: establishing that
    /// <paramref name="publicKey"/> belongs to a trusted device is the
    /// caller's job.
    /// </summary>
    public static DeviceInfoSignatureStatus Verify(ReadOnlySpan<byte> data, ECDsa publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);

        // Malformed is returned before any key work, so a bad frame never reaches VerifyData.
        if (!TrySplit(data, out ReadOnlySpan<byte> signature, out ReadOnlySpan<byte> signedBytes))
        {
            return DeviceInfoSignatureStatus.Malformed;
        }

        // An empty signature only occurs for sig_len 0, so Unsigned is distinct from Invalid and
        // callers must decide whether to accept unsigned records.
        if (signature.IsEmpty)
        {
            return DeviceInfoSignatureStatus.Unsigned;
        }

        // The format must be P1363 fixed-field, since the device sends raw 64-byte r||s rather
        // than DER.
        return publicKey.VerifyData(
                   signedBytes,
                   signature,
                   HashAlgorithmName.SHA256,
                   DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            ? DeviceInfoSignatureStatus.Valid
            : DeviceInfoSignatureStatus.Invalid;
    }

    /// <summary>
    /// Convenience for callers that already hold the signing certificate:
    /// extracts its public key and verifies. Certificate EKU/chain checking
    /// remains the caller's responsibility.
    /// </summary>
    public static DeviceInfoSignatureStatus Verify(
        ReadOnlySpan<byte> data,
        X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        using ECDsa? publicKey = certificate.GetECDsaPublicKey();
        // A certificate without an EC public key yields Malformed, the same status as a bad frame.
        // The key is disposed after verification through the using declaration.
        return publicKey is null
            ? DeviceInfoSignatureStatus.Malformed
            : Verify(data, publicKey);
    }
}
