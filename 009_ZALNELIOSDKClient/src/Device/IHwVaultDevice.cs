using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Auth.Trust;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Commands.Model.Storage;

namespace ZALNELIO.SDK.Client.Device;

/// <summary>
/// One connected vault: identity, PIN state and every device command.
/// </summary>
public interface IHwVaultDevice
{
    /// <summary>The vault id (see <see cref="HwVaultId"/>).</summary>
    string Id { get; }
    string WindowsDeviceId { get; }
    string DeviceName { get; }
    ulong BluetoothAddress { get; }

    /// <summary>Identity read at initialization; null or empty until then.</summary>
    string? SerialNumber { get; }
    string FirmwareVersion { get; }
    string ModelCode { get; }
    /// <summary>Null or blank for the plain key.</summary>
    string? Variant { get; }
    DateTimeOffset? DeviceTimeUtc { get; }
    byte? RemainingPinAttemptsTotal { get; }
    byte? PinMinLength { get; }
    PakeProfileCompatibility? PakeProfileCompatibility { get; }
    /// <summary>The last battery report the device pushed.</summary>
    PowerState? LastBatteryStatus { get; }
    /// <summary>The server the vault is bound to; null when unbound.</summary>
    string? ServerLabel { get; }
    uint? DeviceEpoch { get; }

    HwVaultAuth CurrentAuth { get; }

    /// <summary>
    /// Set at initialization: Validated when the device's certificate chains to the trusted root and signs its
    /// device-info record, Untrusted when it does not; Unknown while no root is available to check it against.
    /// </summary>
    DeviceTrust Trust { get; }

    event EventHandler<HwVaultAuthStateChangedEventArgs>? AuthStateChanged;
    event EventHandler<HwVaultConnectionStateChangedEventArgs>? ConnectionStateChanged;

    /// <summary>Key-value storage for the caller's own data; the device never sees it.</summary>
    void SetUserProperty(string key, string value);
    string? GetUserProperty(string key);

    /// <summary>
    /// Waits until the device info has loaded and the identity is checked; throws <see cref="TimeoutException"/> past
    /// the limit, and a HwVaultCommandException with the AuthReason UntrustedDevice or IdentityNotValidated when the
    /// identity did not validate.
    /// </summary>
    Task WaitInitializationAsync(CancellationToken cancellationToken, int initializationTimeoutMilliseconds = 15000);

    Task<AuthenticatePinResult> AuthenticateAsync(string pin, CancellationToken cancellationToken = default);
    Task<ChangePinResult> ChangePinAsync(string currentPin, string newPin, CancellationToken cancellationToken = default);
    /// <summary>First PIN. Throws ArgumentException for a malformed PIN, HwVaultCommandException when refused.</summary>
    Task SetPinAsync(SetPinRequest request, CancellationToken cancellationToken = default);
    /// <summary>Lifts a full lock with the PUK (the PIN must then be set again). Throws ArgumentException for a PUK outside the limits.</summary>
    Task<UnlockPukReply> UnlockPukAsync(UnlockPukRequest request, CancellationToken cancellationToken = default);
    /// <summary>Throws HwVaultSessionExpiredException, or HwVaultCommandException with an AuthReason, unless the session is open.</summary>
    Task EnsureAuthenticatedAsync(CancellationToken cancellationToken = default);

    Task SyncTimeAsync(CancellationToken cancellationToken = default);
    Task SetProfileAsync(SetDeviceProfileRequest request, CancellationToken cancellationToken = default);
    Task<GetDeviceInfoReply> GetDeviceInfoAsync(CancellationToken cancellationToken = default);
    Task<WipeReply> WipeAsync(CancellationToken cancellationToken = default);
    Task<BindServerReply> BindServerAsync(byte[] grant, CancellationToken cancellationToken = default);
    Task<ServerCommandReply> SendServerCommandAsync(byte[] pdu, CancellationToken cancellationToken = default);

    Task<StorageWriteReply> StorageWriteAsync(StorageWriteRequest request, CancellationToken cancellationToken = default);
    /// <summary>The record's value, or null when the table holds no such record.</summary>
    Task<byte[]?> StorageReadAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default);
    /// <summary>False when the table held no such record.</summary>
    Task<bool> StorageDeleteAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default);
    /// <summary>One page of the records whose id is above <paramref name="startRecordId"/>.</summary>
    Task<StorageEnumerateReply> StorageEnumerateAsync(byte tableId, ushort startRecordId, CancellationToken cancellationToken = default);
    Task<ulong> GetStorageCounterAsync(CancellationToken cancellationToken = default);
    /// <summary>The current TOTP code of the secret stored in the record.</summary>
    Task<string> GetTotpAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default);
}
