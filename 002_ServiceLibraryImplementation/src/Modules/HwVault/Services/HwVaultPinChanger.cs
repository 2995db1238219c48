/*
 * Changes a device PIN through the SDK. If the device reports that its PIN session has expired, it
 * authenticates again with the current PIN and retries the change one more time. Authentication
 * outcomes that show the PIN was refused or locked are turned straight into a ChangePinResult and
 * returned, with no retry. Every outcome that reaches the end is logged by its result type name.
 * Only a Success result clears the device's HwVaultPinChangeMark.
 */
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

internal sealed class HwVaultPinChanger : IHwVaultPinChanger
{
    private readonly ILogger<HwVaultPinChanger> _logger;

    public HwVaultPinChanger(ILogger<HwVaultPinChanger> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ChangePinResult> ChangeAsync(
        IHwVaultDevice device,
        string currentPin,
        string newPin,
        CancellationToken cancellationToken)
    {
        // Null or empty PINs are rejected here, before the device is contacted.
        ArgumentNullException.ThrowIfNull(device);
        ArgumentException.ThrowIfNullOrEmpty(currentPin);
        ArgumentException.ThrowIfNullOrEmpty(newPin);

        ChangePinResult result;
        try
        {
            result = await device.ChangePinAsync(currentPin, newPin, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsSessionEnded(ex))
        {
            _logger.LogInformation("ZALNELIO PIN change: the PIN session of {HwVault} ended; entering the current PIN again.",
                device.Id);
            // A null renewal means authentication succeeded or asked for a change, so the change
            // is tried again. Any other value is already the final answer for the caller.
            var renewal = await RenewSessionAsync(device, currentPin, cancellationToken).ConfigureAwait(false);
            if (renewal is not null)
            {
                return renewal;
            }
            // This retry is outside the try, so a second session expiry propagates instead of
            // looping.
            result = await device.ChangePinAsync(currentPin, newPin, cancellationToken).ConfigureAwait(false);
        }

        // The outcome is logged by the concrete result subtype's name, for example "Success" or
        // "WrongCurrentPin".
        _logger.LogInformation("ZALNELIO PIN change for {HwVault} ended with {Outcome}.", device.Id, result.GetType().Name);

        // Only a completed change clears the mark.
        if (result is ChangePinResult.Success)
        {
            HwVaultPinChangeMark.Clear(device);
        }
        return result;
    }

    /// <summary>
    /// Returns null when authentication succeeds or reports ChangeRequired, so the caller retries.
    /// WrongPin keeps both remaining-attempt counts, and BootLocked keeps the remaining total. Any
    /// unrecognised result becomes a Failed result.
    /// </summary>
    private static async Task<ChangePinResult?> RenewSessionAsync(
        IHwVaultDevice device,
        string currentPin,
        CancellationToken cancellationToken)
    {
        var renewed = await device.AuthenticateAsync(currentPin, cancellationToken).ConfigureAwait(false);
        return renewed switch
        {
            AuthenticatePinResult.ChangeRequired or AuthenticatePinResult.Success => null,
            AuthenticatePinResult.WrongPin wrongPin => new ChangePinResult.WrongCurrentPin(wrongPin.RemainingBoot, wrongPin.RemainingTotal),
            AuthenticatePinResult.BootLocked bootLocked => new ChangePinResult.BootLocked(bootLocked.RemainingTotal),
            AuthenticatePinResult.FullLocked => new ChangePinResult.FullLocked(),
            _ => new ChangePinResult.Failed((byte)2),
        };
    }

    /// <summary>
    /// The SDK raises an expired session as its dedicated exception.
    /// </summary>
    private static bool IsSessionEnded(Exception ex) => ex switch
    {
        HwVaultSessionExpiredException => true,
        _ => false,
    };
}
