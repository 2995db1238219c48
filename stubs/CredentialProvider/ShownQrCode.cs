// Stands in for the logon screen's QR code tile (and the phone's camera before it): reads the QR code the
// service shows (ShowQrCode: kind, text, PNG in base64) with ZXing's core reader, so a run sees its URL.
using StbImageSharp;
using ZXing;

namespace CredentialProvider;

public static class ShownQrCode
{
    public const int Code = 19;

    /// <summary>The text the QR code holds; null for no image or no QR code in it.</summary>
    public static string? Decode(string base64Png)
    {
        if (base64Png.Length == 0)
            return null;
        var image = ImageResult.FromMemory(Convert.FromBase64String(base64Png), ColorComponents.RedGreenBlueAlpha);
        // The image is the code alone, as drawn: read as such, since the finder search misses about one in a hundred.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = [BarcodeFormat.QR_CODE], PureBarcode = true } };
        return reader.Decode(new RGBLuminanceSource(image.Data, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32))?.Text;
    }

    /// <summary>The command's fields with its image read: kind | text | URL.</summary>
    public static string Describe(ProviderCommand command)
        => string.Join(" | ", command.Fields.Take(2).Append(Decode(command.Fields.ElementAtOrDefault(2) ?? "") ?? "(no QR code)"));
}
