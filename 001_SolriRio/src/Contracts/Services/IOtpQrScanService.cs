using SolriRio.Common.PasswordManager.Storage;

namespace SolriRio.Contracts.Services;

public interface IOtpQrScanService
{
    /// <summary>Reads the first QR code on the screen; null when none is found.</summary>
    Task<OtpQrScanResult?> TryScanFromScreenAsync(CancellationToken cancellationToken);
}

/// <summary>The Base-32 secret and the OTP settings an otpauth:// QR code carries.</summary>
public sealed record OtpQrScanResult(string Secret, OtpFlags OtpFlags);
