namespace ZALNELIO.Cli;

/// <summary>
/// A replacement image as bytes, with the firmware variant it belongs to and a description of it.
/// </summary>
internal sealed record PendingImage(byte[] Bytes, string Variant, string Description);
