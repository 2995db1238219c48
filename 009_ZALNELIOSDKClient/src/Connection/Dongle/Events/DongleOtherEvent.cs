namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>The forward-compatible case — a line whose keyword this build does not know, or whose fields do not fit.</summary>
public sealed record DongleOtherEvent(string Line) : DongleEvent(Line);
