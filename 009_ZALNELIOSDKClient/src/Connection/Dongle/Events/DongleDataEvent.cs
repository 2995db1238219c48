namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>
/// A <c>DATA</c> line: one inbound frame, still hex encoded.
/// </summary>
public sealed record DongleDataEvent(string Line, string Hex) : DongleEvent(Line);
