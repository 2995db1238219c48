namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <param name="Hex">The raw telemetry bytes as hex, exactly as <c>+DEVSTATUS</c> carried them.</param>
public sealed record DongleDeviceStatusEvent(string Line, string Hex) : DongleEvent(Line);
