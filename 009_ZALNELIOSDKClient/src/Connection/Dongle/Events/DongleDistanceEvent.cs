namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>
/// A <c>+DIST</c> distance report, in metres as the dongle sent them.
/// <c>null</c> componentwise is the wire's literal <c>nan</c> — an estimate the firmware refused to stand behind. An RSSI
/// is <c>null</c> when the wire carried <c>-</c> in its place.
/// </summary>
public sealed record DongleDistanceEvent(string Line, double? DistanceM, double? PhaseSlopeM, double? IfftM, double? RttM, int? RssiLocalDbm, int? RssiRemoteDbm) : DongleEvent(Line);
