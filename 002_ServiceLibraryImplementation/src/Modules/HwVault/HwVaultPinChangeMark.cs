using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// The service-owned PIN-change-required flag. It is set once the vault reports
/// <see cref="AuthState.PinChangeRequired"/> and cleared when it reports <see cref="AuthState.Authenticated"/>.
/// It lives with the session's user properties.
/// </summary>
internal static class HwVaultPinChangeMark
{
    private const string PinChangeRequiredProperty = HwVaultUserProperties.PinChangeRequired;
    private const string MarkedValue = "1";

    public static bool IsSet(IHwVaultDevice device)
        => device.GetUserProperty(PinChangeRequiredProperty) == MarkedValue;

    public static void Mark(IHwVaultDevice device)
        => device.SetUserProperty(PinChangeRequiredProperty, MarkedValue);

    /// <summary>
    /// Clearing writes an empty string rather than removing the property; IsSet only matches the
    /// exact marked value.
    /// </summary>
    public static void Clear(IHwVaultDevice device)
        => device.SetUserProperty(PinChangeRequiredProperty, string.Empty);

    /// <summary>
    /// Draws or clears the mark from an observed state. Only the two states the mark
    /// governs do anything.
    /// </summary>
    public static void Track(IHwVaultDevice device, AuthState state)
    {
        // States other than these two leave the mark as it was, so it survives locks and
        // disconnects in between.
        if (state == AuthState.PinChangeRequired)
        {
            Mark(device);
        }
        else if (state == AuthState.Authenticated)
        {
            Clear(device);
        }
    }

    /// <summary>
    /// Maps the SDK's auth state onto the transport's. An unauthenticated state is reported as
    /// PIN-change-required while the mark is set.
    /// </summary>
    public static HwVaultAuthStateDto ToDto(IHwVaultDevice device, AuthState state) => state switch
    {
        AuthState.Uninitialized => HwVaultAuthStateDto.Uninitialized,
        AuthState.Unauthenticated => IsSet(device)
            ? HwVaultAuthStateDto.PinChangeRequired
            : HwVaultAuthStateDto.Unauthenticated,
        AuthState.Authenticated => HwVaultAuthStateDto.Authenticated,
        AuthState.BootLocked => HwVaultAuthStateDto.BootLocked,
        AuthState.FullLocked => HwVaultAuthStateDto.FullLocked,
        AuthState.PinChangeRequired => HwVaultAuthStateDto.PinChangeRequired,
        _ => HwVaultAuthStateDto.Unknown,
    };
}
