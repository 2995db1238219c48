namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>Result of one SERVER_COMMAND: the outcome, the device's status byte and its reply PDU (empty unless applied).</summary>
public sealed record ServerCommandReply(ServerCommandOutcome Outcome, byte Status, byte[] Pdu);
