// Stands in for the PNG encoding of 008's QrImageFactory, which goes through System.Drawing (GDI+, Windows
// only): the same QR pixels ZXing drew, written as a PNG by a managed encoder (BigGustave).
using BigGustave;
using SolriRio.Common.QrFactories;
using ZXing.Rendering;

sealed class PngQrImageFactory : QrImageFactory
{
    protected override byte[] EncodePng(PixelData pixelData)
    {
        var png = PngBuilder.Create(pixelData.Width, pixelData.Height, false);
        for (int y = 0; y < pixelData.Height; y++)
            for (int x = 0; x < pixelData.Width; x++)
            {
                // 4 bytes a pixel, blue first.
                int i = (y * pixelData.Width + x) * 4;
                png.SetPixel(pixelData.Pixels[i + 2], pixelData.Pixels[i + 1], pixelData.Pixels[i], x, y);
            }
        return png.Save();
    }
}
