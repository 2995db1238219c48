/*
 * Declares one asynchronous method for each command code in the command code table, sixteen in
 * all. Most take a request model and return a reply model, and each accepts an optional
 * cancellation token.
 */
using Valvavan.SDK.ZALNELIO.Commands.Model;

namespace Valvavan.SDK.ZALNELIO.Commands;

public interface IDeviceCommandsGateway
{
    /// <summary>
    /// Takes and returns raw bytes instead of models, unlike every other method here.
    /// </summary>
    Task<byte[]> TestAsync(byte[] payload, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns no reply model, so the caller learns only whether the call completed or failed.
    /// </summary>
    Task SetDeviceProfileAsync(SetDeviceProfileRequest request, CancellationToken cancellationToken = default);

    Task<GetDeviceInfoReply> GetDeviceInfoAsync(CancellationToken cancellationToken = default);
    Task<GetCertificateReply> GetCertificateAsync(CancellationToken cancellationToken = default);
    Task<SignChallengeReply> SignChallengeAsync(SignChallengeRequest request, CancellationToken cancellationToken = default);

    Task<EnterPinReply> EnterPinAsync(EnterPinRequest request, CancellationToken cancellationToken = default);
    Task<LogoutReply> LogoutAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The name says Unlock, but it takes a PUK request and matches the UnlockPuk command code.
    /// </summary>
    Task<UnlockPukReply> UnlockAsync(UnlockPukRequest request, CancellationToken cancellationToken = default);

    Task<WipeReply> WipeAsync(CancellationToken cancellationToken = default);
    Task<SetPinReply> SetPinAsync(SetPinRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller supplies the time value, and the parameter name expects UTC; no reply model is
    /// returned.
    /// </summary>
    Task SyncTimeAsync(DateTimeOffset utcNow, CancellationToken cancellationToken = default);
    Task<GetTotpReply> GetTotpAsync(GetTotpRequest request, CancellationToken cancellationToken = default);

    Task<StorageWriteReply> StorageWriteAsync(StorageWriteRequest request, CancellationToken cancellationToken = default);
    Task<StorageReadReply> StorageReadAsync(StorageReadRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns no reply model, unlike the other three storage methods.
    /// </summary>
    Task StorageDeleteAsync(StorageDeleteRequest request, CancellationToken cancellationToken = default);
    Task<StorageEnumerateReply> StorageEnumerateAsync(StorageEnumerateRequest request, CancellationToken cancellationToken = default);
}
