using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Events;

/// <summary>A <c>+PAIR</c> line: one stage of a pairing (<c>pending</c>, <c>ok</c>, or a failure) and its peer.</summary>
public sealed record DonglePairEvent(string Line, string Stage, DongleAddress Address, string? Reason) : DongleEvent(Line);
