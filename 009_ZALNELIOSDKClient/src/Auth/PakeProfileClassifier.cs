namespace ZALNELIO.SDK.Client.Auth;

/// <summary>Classifies a device's recorded PAKE profile against the profile this client supports.</summary>
public static class PakeProfileClassifier
{
    /// <summary>
    /// Stored profile values equal to this are Supported; nonzero values below it are DeviceOlder
    /// and values above it are DeviceNewer.
    /// </summary>
    public const byte SupportedProfile = 2;
    /// <summary>
    /// Zero is checked before the range arm, so an unprovisioned device is never reported as
    /// DeviceOlder.
    /// </summary>
    private const byte NotProvisionedProfile = 0;

    /// <summary>Compares a numeric <c>pake_kdf_profile</c> value (stored / documented encoding) with this client build.</summary>
    public static PakeProfileCompatibility Classify(
        byte pakeKdfProfile
    ) => pakeKdfProfile switch
    {
        NotProvisionedProfile => PakeProfileCompatibility.NotProvisioned,
        SupportedProfile => PakeProfileCompatibility.Supported,
        < SupportedProfile => PakeProfileCompatibility.DeviceOlder,
        _ => PakeProfileCompatibility.DeviceNewer
    };
}
