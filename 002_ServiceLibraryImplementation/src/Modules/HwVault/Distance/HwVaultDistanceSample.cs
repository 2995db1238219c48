namespace ServiceLibrary.Implementation.Modules.HwVault.Distance;

/// <summary>
/// A single distance read.
/// </summary>
/// <param name="IsDetached">True when the token reported that it disconnected.</param>
public sealed record HwVaultDistanceSample(
    string DeviceId,
    string? SerialNumber,
    double DistanceCm,
    HwVaultDistanceMethod Method,
    bool IsDetached = false);
