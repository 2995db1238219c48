namespace SolriRio.Contracts.RangingDongle;

/// <summary>A dongle notice text: a resource key and the arguments formatted into it.</summary>
public sealed record DongleNoticeText(string Key, params string[] Args);
