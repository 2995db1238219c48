/*
 * Represents one device session that combines identity, connection and authentication state with
 * the device's commands. Its members cover device info, PIN and PUK handling, time, profiles,
 * script data and storage. Connection, signal-strength and authentication changes arrive through
 * three events, and the session is disposed asynchronously.
 */
using Valvavan.SDK.ZALNELIO.Auth;
using Valvavan.SDK.ZALNELIO.Commands.Model;

namespace Valvavan.SDK.ZALNELIO.Session;

public interface IDeviceSession : IAsyncDisposable
{
    string  Id               { get; }
    string  DeviceInformationId { get; }
    string  DeviceName       { get; }
    ulong   BluetoothAddress { get; }

    bool        IsConnected             { get; }
    DeviceAuthState CurrentAuth         { get; }
    bool        IsDeviceInfoInitialized { get; }

    string SerialNumber   { get; }
    string FirmwareVersion { get; }

    /// <summary>
    /// Both values are nullable, so a session can hold neither a device time nor an attempt count.
    /// </summary>
    DateTimeOffset? DeviceTimeUtc             { get; }
    byte?           RemainingPinAttemptsTotal { get; }

    event EventHandler<DeviceConnectionStateChangedEventArgs>? DeviceConnectionStateChanged;
    event EventHandler<Rssi.RssiReceivedEventArgs>?           RssiReceived;
    event EventHandler<DeviceAuthStateChangedEventArgs>?      AuthStateChanged;

    /// <summary>
    /// Free-form string properties kept on the session; the getter's nullable return allows for
    /// keys that were never set.
    /// </summary>
    void SetUserProperty(string key, string value);
    string? GetUserProperty(string key);

    Task InitializeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike InitializeAsync, the cancellation token is required here, and the wait has a timeout
    /// that defaults to 15000 milliseconds (15 seconds).
    /// </summary>
    Task WaitInitializationAsync(CancellationToken cancellationToken,
                                 int initializationTimeoutMilliseconds = 15000);
    /// <summary>
    /// Gives a plain true or false result instead of a reply model.
    /// </summary>
    Task<bool> ValidateDeviceIdentityAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// PIN and PUK are passed as strings and return outcome types, not the gateway's raw reply
    /// models.
    /// </summary>
    Task<AuthenticatePinOutcome> AuthenticateAsync(string pin,
                                                   CancellationToken cancellationToken = default);
    Task<UnlockPukOutcome> UnlockAsync(string puk,
                                       CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);

    Task EnsureAuthenticatedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no time argument, unlike the gateway's SyncTimeAsync, which receives the time to send.
    /// </summary>
    Task SyncTimeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes raw bytes and returns no value.
    /// </summary>
    Task SendServerScriptAsync(byte[] data, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same request type as the gateway's SetDeviceProfileAsync and, like it, returns no
    /// reply.
    /// </summary>
    Task SetProfileAsync(SetDeviceProfileRequest request, CancellationToken cancellationToken = default);

    Task<GetDeviceInfoReply>  GetDeviceInfoAsync(CancellationToken cancellationToken = default);
    Task<WipeReply>           WipeAsync(CancellationToken cancellationToken = default);
    Task<SetPinReply>         SetPinAsync(SetPinRequest request, CancellationToken cancellationToken = default);
    Task<GetTotpReply>        GetTotpAsync(GetTotpRequest request, CancellationToken cancellationToken = default);

    Task<StorageWriteReply>       StorageWriteAsync(StorageWriteRequest request, CancellationToken cancellationToken = default);
    Task<StorageReadReply>        StorageReadAsync(StorageReadRequest request, CancellationToken cancellationToken = default);
    Task                          StorageDeleteAsync(StorageDeleteRequest request, CancellationToken cancellationToken = default);
    Task<StorageEnumerateReply>   StorageEnumerateAsync(StorageEnumerateRequest request, CancellationToken cancellationToken = default);
}
