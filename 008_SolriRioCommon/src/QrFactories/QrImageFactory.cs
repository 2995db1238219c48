/*
 * Renders text as a QR code and returns PNG bytes. QrBitmapBytes has ZXing write the code as four
 * bytes per pixel. ConvertTo2BppGrayscale packs that data into a 4-bit indexed bitmap using only
 * palette entries 0 to 3, and EncodePng saves the bitmap to a memory stream. GenerateQrImageBytes
 * is the square shortcut.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace SolriRio.Common.QrFactories
{
    public class QrImageFactory
    {
        /// <summary>
        /// Looked up once, when the type initializes; First throws if the system lists no PNG
        /// encoder.
        /// </summary>
        private static readonly ImageCodecInfo PngEncoder =
            ImageCodecInfo.GetImageEncoders()
                          .First(c => c.FormatID == ImageFormat.Png.Guid);

        public QrImageFactory() { }

        public byte[] QrBitmapBytes(string content, int width, int height, int margin)
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions
                {
                    Height = height,
                    Width = width,
                    Margin = margin
                }
            };
            // Makes ZXing write any non-ASCII characters in the content as UTF-8 bytes.
            writer.Options.Hints.Add(EncodeHintType.CHARACTER_SET, "UTF-8");

            PixelData pixelData = writer.Write(content);

            return EncodePng(pixelData);
        }

        /// <summary>
        /// Virtual, so a subclass can replace the PNG step. Both the stream and the bitmap are
        /// disposed after the bytes are copied out.
        /// </summary>
        protected virtual byte[] EncodePng(PixelData pixelData)
        {
            using var stream = new MemoryStream();
            using var bitmap = ConvertTo2BppGrayscale(pixelData);

            bitmap.Save(stream, PngEncoder, null);

            return stream.ToArray();
        }

        public byte[] GenerateQrImageBytes(string content, int dimension, int margin)
        {
            return QrBitmapBytes(content, dimension, dimension, margin);
        }

        private unsafe Bitmap ConvertTo2BppGrayscale(PixelData pixelData)
        {
            int width = pixelData.Width;
            int height = pixelData.Height;

            var bitmap = new Bitmap(width, height, PixelFormat.Format4bppIndexed);

            var palette = bitmap.Palette;
            palette.Entries[0] = Color.Black;
            palette.Entries[1] = Color.FromArgb(85, 85, 85);
            palette.Entries[2] = Color.FromArgb(170, 170, 170);
            palette.Entries[3] = Color.White;
            bitmap.Palette = palette;

            var bmpData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format4bppIndexed
            );

            byte[] pixels = pixelData.Pixels;
            int stride = bmpData.Stride;
            // Two pixels share one byte, with the even x in the high nibble. For example, width 5
            // needs 3 bytes, and the last low nibble stays 0. Only these bytes are copied per row,
            // never the stride padding.
            int rowByteCount = (width + 1) / 2;
            byte[] rowBuffer = new byte[rowByteCount];

            byte* scan0 = (byte*)bmpData.Scan0;

            for (int y = 0; y < height; y++)
            {
                // The buffer is reused and filled with |=, so it is zeroed here; otherwise nibbles
                // from the previous row would mix in.
                Array.Clear(rowBuffer, 0, rowBuffer.Length);

                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    byte r = pixels[i];
                    byte g = pixels[i + 1];
                    byte b = pixels[i + 2];

                    // Averages the three channels, so their order does not matter, then divides by
                    // 64 to get an index from 0 to 3. For example, white (255,255,255) averages to
                    // 255, and 255/64 is 3, the White entry; black gives 0.
                    byte gray = (byte)((r + g + b) / 3 / 64);
                    int arrayIndex = x / 2;
                    
                    if (x % 2 == 0)
                    {
                        rowBuffer[arrayIndex] |= (byte)(gray << 4);
                    }
                    else
                    {
                        rowBuffer[arrayIndex] |= gray;
                    }
                }

                Marshal.Copy(rowBuffer, 0, (IntPtr)(scan0 + y * stride), rowByteCount);
            }

            bitmap.UnlockBits(bmpData);
            return bitmap;
        }
    }
}
