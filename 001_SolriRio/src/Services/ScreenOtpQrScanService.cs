/*
 * Takes one snapshot of all monitors together on a worker thread, copies it into a BGRA byte array
 * and hands that to ZXing to find a QR code. Found text goes to OtpAuthQrParser for the secret and
 * OTP flags. No code, or blank text, gives null. Cancellation is checked before the work starts
 * and after the capture, not during decoding.
 */
using System.Runtime.InteropServices;
using SolriRio.Common.PasswordManager;
using SolriRio.Contracts.Services;
using ZXing;

namespace SolriRio.Services;

/// <summary>
/// Captures the whole virtual screen (GDI) and reads the first QR code on it with ZXing; an
/// otpauth:// code gives its secret and OTP settings.
/// </summary>
public sealed class ScreenOtpQrScanService : IOtpQrScanService
{
    public Task<OtpQrScanResult?> TryScanFromScreenAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var (pixels, width, height) = CaptureVirtualScreen();
        // The capture itself cannot be interrupted, so this is the first point where cancelling
        // stops the work.
        cancellationToken.ThrowIfCancellationRequested();

        // TryHarder makes ZXing search more thoroughly, at a cost in time, which helps find a
        // small code on a large screen image.
        var reader = new BarcodeReaderGeneric
        {
            Options = { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] }
        };
        string? text = reader.Decode(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Any QR text reaches the parser, otpauth or not; what other text yields is decided by
        // OtpAuthQrParser.
        return new OtpQrScanResult(OtpAuthQrParser.ExtractSecret(text), OtpAuthQrParser.ExtractOtpFlags(text));
    }, cancellationToken);

    private static (byte[] Pixels, int Width, int Height) CaptureVirtualScreen()
    {
        // The virtual screen spans all monitors and can start at negative coordinates: a monitor
        // placed left of the primary one gives a negative x.
        int x = GetSystemMetrics(SM_XVIRTUALSCREEN), y = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int width = GetSystemMetrics(SM_CXVIRTUALSCREEN), height = GetSystemMetrics(SM_CYVIRTUALSCREEN);

        nint screenDc = GetDC(0);
        nint memoryDc = CreateCompatibleDC(screenDc);
        nint bitmap = CreateCompatibleBitmap(screenDc, width, height);
        try
        {
            // The bitmap must be selected into the memory DC for BitBlt to draw into it. It is put
            // back out before GetDIBits, which requires that the bitmap not be selected into a DC.
            nint previous = SelectObject(memoryDc, bitmap);
            BitBlt(memoryDc, 0, 0, width, height, screenDc, x, y, SRCCOPY);
            SelectObject(memoryDc, previous);

            // 32-bit top-down rows (negative height): BGRA, as ZXing's luminance source reads them.
            var header = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32,
            };
            // Four bytes per pixel: a 3840 × 1080 virtual screen gives 16,588,800 bytes.
            var pixels = new byte[width * height * 4];
            GetDIBits(memoryDc, bitmap, 0, (uint)height, pixels, ref header, DIB_RGB_COLORS);
            return (pixels, width, height);
        }
        finally
        {
            // Freed in reverse order of creation whether the capture succeeds or throws. ReleaseDC
            // pairs with GetDC on the whole-screen handle 0.
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(0, screenDc);
        }
    }

    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    private const uint SRCCOPY = 0x00CC0020, DIB_RGB_COLORS = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        /// <summary>
        /// The field order and sizes follow Win32's BITMAPINFOHEADER. Only the first five fields
        /// are set; the rest stay zero, and a zero compression means uncompressed RGB.
        /// </summary>
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hWnd, nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint src, int srcX, int srcY, uint rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
}
