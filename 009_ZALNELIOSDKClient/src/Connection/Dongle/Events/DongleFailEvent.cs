namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <param name="Reason">The firmware's reason, carried as-is.</param>
/// <param name="Errno">The numeric code that follows the reason, when there is one.</param>
public sealed record DongleFailEvent(string Line, string Reason, int? Errno) : DongleEvent(Line);
