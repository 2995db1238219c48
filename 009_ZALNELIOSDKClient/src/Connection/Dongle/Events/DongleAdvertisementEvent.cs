using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;


namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>An <c>ADV</c> line: one device the scanner heard.</summary>
public sealed record DongleAdvertisementEvent(string Line, DonglePeer Peer) : DongleEvent(Line);
