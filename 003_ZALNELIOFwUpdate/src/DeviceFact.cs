namespace ZALNELIO.FwUpdate;

/// <summary>One thing known about a device, with how it is known.</summary>
public sealed record DeviceFact(FactSource Source, string? Value)
{
    public static DeviceFact Stated(string value) => new(FactSource.Stated, value);
    public static DeviceFact Derived(string value) => new(FactSource.Derived, value);
    public static DeviceFact Assumed(string value) => new(FactSource.Assumed, value);
    public static DeviceFact NotProgrammed() => new(FactSource.NotProgrammed, null);
    public static DeviceFact Unavailable() => new(FactSource.Unavailable, null);

    public bool HasValue => Value is not null;
    public bool IsStated => Source == FactSource.Stated;

    /// <summary>Where the fact came from, as a person reads it.</summary>
    public string SourceNote => Source switch
    {
        FactSource.Stated => "the device said so",
        FactSource.Derived => "from the USB product ID",
        FactSource.Assumed => "assumed: the device did not say",
        FactSource.NotProgrammed => "the device holds none yet",
        _ => "the device did not answer",
    };
}

/// <summary>What <see cref="DeviceInspector"/> learnt about one device.</summary>
public sealed record DeviceDescription(
    UsbDeviceInfo Device, DeviceFact Variant, DeviceFact Version, DeviceFact Serial, DeviceFact ModelCode,
    DeviceFact Provisioned, DeviceFact DeviceEpoch, ImageState? ImageState, bool? IdentityAttested)
{
    /// <summary>The running variant in the upper-case spelling the rules compare (a dongle says <c>dongle</c>).</summary>
    public string? EffectiveVariant => Variant.Value?.ToUpperInvariant();

    /// <summary>The model code, stated or assumed; <c>null</c> when the device holds none.</summary>
    public string? EffectiveModelCode => ModelCode.Value;
}
