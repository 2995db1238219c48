using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;


namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>
/// A <c>CONNECTED</c> line: the firmware is now talking to a device. A null
/// <see cref="Peer"/> means a device the firmware did not report.
/// </summary>
public sealed record DongleConnectedEvent(string Line, DongleAddress? Peer) : DongleEvent(Line);
