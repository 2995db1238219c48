namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>Result of WIPE, which the user confirms at the device.</summary>
public sealed record WipeReply(WipeOutcome Outcome, byte Status)
{
    public bool IsWiped => Outcome == WipeOutcome.Wiped;
}
