namespace ZALNELIO.SDK.Client.DeviceStatus;

/// <summary>One recognized button gesture (spec §20).</summary>
public enum ButtonGesture : byte
{
    /// <summary>
    /// Explicit byte values start at 1; a zero byte maps to no named gesture.
    /// </summary>
    One = 1,
    Double = 2,
    Triple = 3,
    Fourfold = 4,
    Long = 5,
}
