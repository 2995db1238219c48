namespace ZALNELIO.SDK.Client.Commands.Model.Pin;

/// <summary>Result of the PUK-unlock control command: why it failed (None on success) and the device's status byte.</summary>
public sealed record UnlockPukReply(UnlockPukErrorKind Error, byte Status);
