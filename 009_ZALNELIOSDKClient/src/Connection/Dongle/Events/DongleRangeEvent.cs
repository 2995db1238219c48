namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>A <c>+RANGE</c> line: ranging turned on or off.</summary>
public sealed record DongleRangeEvent(string Line, bool On) : DongleEvent(Line);
