namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <param name="Reason">The dongle's reason string, or <c>null</c> when it named none.</param>
public sealed record DongleDisconnectEvent(string Line, string? Reason) : DongleEvent(Line);
