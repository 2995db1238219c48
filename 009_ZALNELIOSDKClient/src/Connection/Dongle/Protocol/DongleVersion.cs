using ZALNELIO.SDK.Client.Connection.Dongle.Session;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

/// <summary>
/// The firmware's identity, as its <c>VERSION</c> reply reports it. Every field
/// is optional: a missing or empty key comes back as <c>null</c>.
/// </summary>
public sealed record DongleVersion(
    string? Variant,
    string? Version,
    string? Serial,
    string? ModelCode)
{
    /// <summary>Reads the reply <see cref="DongleCommand.Version"/> returns.</summary>
    public static DongleVersion Parse(string line) => new(
        Variant: NonEmpty(DongleLink.Field(line, "variant")),
        Version: NonEmpty(DongleLink.Field(line, "version")),
        Serial: NonEmpty(DongleLink.Field(line, "serial")),
        ModelCode: NonEmpty(DongleLink.Field(line, "model")));

    /// <summary>
    /// Folds an empty value into null, so a key that is present but blank reads the same as a
    /// missing one. A value made only of spaces is not empty here and is kept as it is.
    /// </summary>
    private static string? NonEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
