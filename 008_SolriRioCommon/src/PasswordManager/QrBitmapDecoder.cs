using System.Drawing;

namespace SolriRio.Common.PasswordManager;

public static class QrBitmapDecoder
{
    /// <summary>
    /// Scans <paramref name="bitmap"/> for the first QR code and returns its decoded text.
    /// Null when no QR code can be read. The bitmap itself is left untouched.
    /// </summary>
    public static string? TryDecodeFirstQr(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        try
        {
            // TryHarder trades speed for a better chance of finding small or skewed codes, and
            // only QR codes are looked for.
            var reader = new ZXing.Windows.Compatibility.BarcodeReader
            {
                Options = new ZXing.Common.DecodingOptions
                {
                    TryHarder = true,
                    PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE }
                }
            };
            var result = reader.Decode(bitmap);
            // A result that is only whitespace is treated as no QR code.
            return string.IsNullOrWhiteSpace(result?.Text) ? null : result!.Text;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
