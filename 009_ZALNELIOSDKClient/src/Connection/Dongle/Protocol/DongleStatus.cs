using ZALNELIO.SDK.Client.Connection.Dongle.Session;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

/// <summary>
/// A one-line snapshot of the dongle's link state. Fields the firmware does not
/// report come back as their defaults.
/// </summary>
public sealed record DongleStatus(
    bool Connected,
    DongleAddress? Peer,
    bool Relay,
    int RelayMax,
    DongleAddress? Armed,
    bool Scanning,
    bool Ranging,
    bool ReportsRelay)
{
    /// <summary>
    /// The relay size assumed when the firmware reports none: 20 bytes.
    /// </summary>
    private const int PreNegotiationMtu = 20;

    /// <summary>
    /// Reads the reply <see cref="DongleCommand.Status"/> returns. A value the
    /// firmware omits leaves the field at its default — <c>relaymax</c> at
    /// <see cref="PreNegotiationMtu"/>.
    /// <para>
    /// <c>peer</c> and <c>auto</c> carry full addresses; one that does not parse
    /// gives <c>null</c>.
    /// </para>
    /// </summary>
    public static DongleStatus Parse(string line) => new(
        Connected: DongleLink.Field(line, "connected") == "yes",
        Peer: DongleAddress.TryParse(DongleLink.Field(line, "peer")),
        Relay: DongleLink.Field(line, "relay") == "yes",
        RelayMax: DongleLink.FieldInt(line, "relaymax", PreNegotiationMtu),
        Armed: DongleAddress.TryParse(DongleLink.Field(line, "auto")),
        Scanning: DongleLink.Field(line, "scanning") == "yes",
        Ranging: DongleLink.Field(line, "ranging") == "yes",

        // True whenever the reply carries a relay key at all.
        ReportsRelay: DongleLink.Field(line, "relay") != null);

    /// <summary>
    /// Whether relaying is on and the session's peer is the same device as the
    /// armed one.
    /// </summary>
    public bool HasRelayToArmedPeer =>
        Relay && Peer is { } peer && Armed is { } armed && peer.SameDevice(armed);
}
