/*
 * Wraps one connected vault's control transport and turns its replies into the SDK's result types
 * and exceptions. Every command except server PDUs goes through SendAsync. SendAsync refuses on
 * the host once the identity check has failed, and it turns a "not authenticated" reply during an
 * open session into a session-expiry error. CommandAsync sits on top of SendAsync and converts
 * device refusals into HwVaultCommandException; the PIN, PUK, wipe and bind methods catch the
 * transport error themselves and map its status to result records. InitializeAsync must run first:
 * it reads the device info, validates the certificate and signature, and completes the task that
 * WaitInitializationAsync waits on. GetDeviceInfoAsync refreshes the cached info, tries left and
 * auth state, so commands that change the device re-read it afterwards.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Auth.Trust;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Commands.Model.Storage;
using ZALNELIO.SDK.Client.Connection;
using ZALNELIO.SDK.Client.Control;
using ZALNELIO.SDK.Client.Exceptions;
using ZALNELIO.SDK.Client.Protocol;

namespace ZALNELIO.SDK.Client.Device;

/// <summary>
/// The host side of one vault session: sends each command through the control plane and turns the
/// replies into the SDK's result types, tracking the PIN state as the device reports it.
/// </summary>
public sealed class HwVaultDevice : IHwVaultDevice
{
    /// <summary>
    /// Carries each command; a refusal arrives as a ControlException whose Status is the device's
    /// status code.
    /// </summary>
    private readonly IControlTransport _control;
    private readonly IHwVaultTrustAnchors _trustAnchors;
    /// <summary>
    /// Supplies both the timestamp SyncTimeAsync sends and the clock the initialization wait
    /// measures its timeout on.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Host-only key/value bag that is never sent to the device; the concurrent dictionary lets any
    /// thread set and read it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _userProperties = new();
    /// <summary>
    /// Completed once by InitializeAsync, with success or with the exception; asynchronous
    /// continuations keep waiters from running inline on the initializing thread.
    /// </summary>
    private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Last device-info reply; null until the first GetDeviceInfoAsync, so the info-backed
    /// properties return null or empty until then.
    /// </summary>
    private GetDeviceInfoReply? _info;
    /// <summary>
    /// Starts Uninitialized and is replaced only through SetAuth, so AuthStateChanged sees each
    /// change.
    /// </summary>
    private HwVaultAuth _auth = new(AuthState.Uninitialized);
    /// <summary>
    /// Total PIN tries left, as last reported either by device info or by a PIN failure.
    /// </summary>
    private byte? _remainingTotal;
    /// <summary>
    /// Set only after the device accepted a SyncTimeAsync.
    /// </summary>
    private DateTimeOffset? _deviceTimeUtc;
    // Set when the identity did not validate: every later command is refused on the host for this reason.
    private Hk5AuthErrorReason? _refusal;

    /// <summary>
    /// The connection is not stored; it is only used to forward its lost-link and battery events
    /// for the life of this object.
    /// </summary>
    internal HwVaultDevice(string id, string windowsDeviceId, string deviceName, ulong bluetoothAddress,
        IHwVaultConnection connection, IControlTransport control, IHwVaultTrustAnchors trustAnchors, TimeProvider time)
    {
        Id = id;
        WindowsDeviceId = windowsDeviceId;
        DeviceName = deviceName;
        BluetoothAddress = bluetoothAddress;
        _control = control;
        _trustAnchors = trustAnchors;
        _time = time;
        connection.ConnectionLost += (_, _) => ConnectionStateChanged?.Invoke(this, new HwVaultConnectionStateChangedEventArgs(true, false));
        connection.PowerStateReceived += (_, state) => LastBatteryStatus = state;
    }

    public string Id { get; }
    public string WindowsDeviceId { get; }
    public string DeviceName { get; }
    public ulong BluetoothAddress { get; }
    public string? SerialNumber => _info?.SerialNumber;
    public string FirmwareVersion => _info?.FirmwareVersion ?? string.Empty;
    public string ModelCode => _info?.ModelCode ?? string.Empty;
    public string? Variant => _info?.Variant;
    /// <summary>
    /// After a SyncTimeAsync, the host time that was sent takes precedence over the time in the
    /// last device info.
    /// </summary>
    public DateTimeOffset? DeviceTimeUtc => _deviceTimeUtc ?? _info?.DeviceTimeUtc;
    public byte? RemainingPinAttemptsTotal => _remainingTotal;
    public byte? PinMinLength => _info?.Profile.PinMinLen;
    /// <summary>
    /// Null until info is loaded; AuthenticateAsync checks this classification before any PIN
    /// leaves the host.
    /// </summary>
    public PakeProfileCompatibility? PakeProfileCompatibility => _info is null ? null : PakeProfileClassifier.Classify(_info.PakeKdfProfile);
    public PowerState? LastBatteryStatus { get; private set; }
    /// <summary>
    /// An empty label from the device means unbound and is reported as null.
    /// </summary>
    public string? ServerLabel => string.IsNullOrEmpty(_info?.ServerLabel) ? null : _info.ServerLabel;
    public uint? DeviceEpoch => _info?.DeviceEpoch;
    public HwVaultAuth CurrentAuth => _auth;
    /// <summary>
    /// Keeps its default value until ValidateIdentityAsync sets it, and still keeps it when no
    /// trusted root is available.
    /// </summary>
    public DeviceTrust Trust { get; private set; }

    public event EventHandler<HwVaultAuthStateChangedEventArgs>? AuthStateChanged;
    public event EventHandler<HwVaultConnectionStateChangedEventArgs>? ConnectionStateChanged;

    public void SetUserProperty(string key, string value) => _userProperties[key] = value;

    /// <summary>
    /// Returns null for a key that was never set.
    /// </summary>
    public string? GetUserProperty(string key) => _userProperties.GetValueOrDefault(key);

    /// <summary>
    /// Loads the device info and checks the identity; <see cref="WaitInitializationAsync"/> waits for this. A vault
    /// whose identity did not validate stays connected, so that its run can report it: the wait throws the refusal.
    /// </summary>
    internal async Task InitializeAsync(CancellationToken cancellationToken)
    {
        try
        {
            await ValidateIdentityAsync(await GetDeviceInfoAsync(cancellationToken), cancellationToken);
            // TrySetResult does not throw if the source is already complete, for example when
            // InitializeAsync runs a second time.
            _initialized.TrySetResult();
        }
        catch (HwVaultCommandException ex) when (ex.AuthReason is not null)
        {
            // Not rethrown, so the caller's connect still succeeds; the refusal reaches callers
            // through the wait and through ThrowIfRefused on every command.
            _initialized.TrySetException(ex);
        }
        catch (Exception ex)
        {
            // Any other failure, such as a transport error or unreadable info, fails both the wait
            // and the caller, which rethrows it so the connect fails.
            _initialized.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Reads the device's certificate (GET_CERT), checks that it chains to the root the trust anchors give and that
    /// its key signed the device-info record, and sets <see cref="Trust"/>; throws the refusal unless Validated.
    /// </summary>
    private async Task ValidateIdentityAsync(GetDeviceInfoReply info, CancellationToken cancellationToken)
    {
        // GET_CERT runs before _refusal is set, so it is not blocked; the ! asserts that the reply
        // carries a value.
        var reply = new GetCertificateReply((await CommandAsync(Hk5CommandCode.GetCertificate, [], cancellationToken))!);
        // With no root, the certificate checks are skipped and Trust keeps its default value,
        // which leads to IdentityNotValidated below.
        X509Certificate2? root = await _trustAnchors.GetTrustedRootAsync();
        if (root is not null)
        {
            try
            {
                using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(reply.CertificateDer);
                using var chain = new X509Chain();
                // The chain must end at the given root; the operating system's trust store is not
                // consulted.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(root);
                // Revocation is not checked, so building the chain needs no CRL or OCSP lookup.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Validated needs both conditions: the chain builds, and the certificate's key
                // gives a Valid signature over the raw device-info bytes. Either one failing gives
                // Untrusted.
                Trust = chain.Build(certificate) && DeviceInfoSignature.Verify(info.Data, certificate) == DeviceInfoSignatureStatus.Valid
                    ? DeviceTrust.Validated
                    : DeviceTrust.Untrusted;
            }
            catch (CryptographicException)
            {
                // Bytes that are no certificate vouch for nothing.
                Trust = DeviceTrust.Untrusted;
            }
        }
        // Validated clears the refusal, Untrusted maps to UntrustedDevice, and any other value (no
        // root was available) maps to IdentityNotValidated.
        _refusal = Trust switch
        {
            DeviceTrust.Validated => null,
            DeviceTrust.Untrusted => Hk5AuthErrorReason.UntrustedDevice,
            _ => Hk5AuthErrorReason.IdentityNotValidated,
        };
        // _refusal is never cleared, so a failed identity check blocks this device object for its
        // whole lifetime.
        ThrowIfRefused();
    }

    private void ThrowIfRefused()
    {
        // Carries ErrInvalidState together with the AuthReason, so the exception message says the
        // host refused the command.
        if (_refusal is { } reason)
            throw new HwVaultCommandException(Hk5StatusCode.ErrInvalidState, reason);
    }

    /// <summary>
    /// Completes with InitializeAsync's outcome, throws its stored exception, throws
    /// TimeoutException after the limit measured on _time, or throws OperationCanceledException on
    /// cancellation.
    /// </summary>
    public Task WaitInitializationAsync(CancellationToken cancellationToken, int initializationTimeoutMilliseconds = 15000) =>
        _initialized.Task.WaitAsync(TimeSpan.FromMilliseconds(initializationTimeoutMilliseconds), _time, cancellationToken);

    public async Task<AuthenticatePinResult> AuthenticateAsync(string pin, CancellationToken cancellationToken = default)
    {
        // An unknown compatibility (info not loaded) passes; only a known profile that is not
        // Supported is rejected before the PIN is sent.
        if (PakeProfileCompatibility is { } compatibility && compatibility != Auth.PakeProfileCompatibility.Supported)
            throw new HwVaultUnsupportedPakeProfileException(compatibility);

        byte[] token = Hk5PinEncoding.BuildLengthPrefixed(pin, "PIN");
        try
        {
            // Uses SendAsync instead of CommandAsync so the raw ControlException, with its
            // PinFailure counts, reaches the catch below; only an expired session is translated on
            // the way.
            await SendAsync(Hk5CommandCode.EnterPin, token, null, cancellationToken);
            // Any reply without an exception counts as a correct PIN and opens the session.
            SetAuth(AuthState.Authenticated);
            return new AuthenticatePinResult.Success();
        }
        catch (ControlException ex)
        {
            switch (ex.Status)
            {
                // Records the total tries left and lets SetLockFrom derive the lock from the
                // counts. For example, RemainingSession 0 with RemainingTotal 3 gives BootLocked.
                case Hk5StatusCode.ErrPinInvalid:
                    _remainingTotal = ex.PinFailure?.RemainingTotal;
                    SetLockFrom(ex.PinFailure);
                    return new AuthenticatePinResult.WrongPin(ex.PinFailure?.RemainingSession, ex.PinFailure?.RemainingTotal);
                case Hk5StatusCode.ErrPinAuthBlocked:
                    _remainingTotal = ex.PinFailure?.RemainingTotal;
                    SetAuth(AuthState.BootLocked);
                    return new AuthenticatePinResult.BootLocked(ex.PinFailure?.RemainingTotal);
                // Zero is set even when no PinFailure came with the status, since a blocked PIN
                // has no tries left.
                case Hk5StatusCode.ErrPinBlocked:
                    _remainingTotal = 0;
                    SetAuth(AuthState.FullLocked);
                    return new AuthenticatePinResult.FullLocked();
                // While this state holds, EnsureAuthenticatedAsync throws PinChangeRequired; a
                // successful ChangePinAsync moves the state to Authenticated.
                case Hk5StatusCode.ErrPinChangeRequired:
                    SetAuth(AuthState.PinChangeRequired);
                    return new AuthenticatePinResult.ChangeRequired();
                // Other statuses leave the auth state unchanged.
                default:
                    return new AuthenticatePinResult.InvalidState(ex.Status);
            }
        }
    }

    public async Task<ChangePinResult> ChangePinAsync(string currentPin, string newPin, CancellationToken cancellationToken = default)
    {
        // The payload is two length-prefixed tokens back to back: the current PIN, then the new
        // one.
        byte[] payload = [.. Hk5PinEncoding.BuildLengthPrefixed(currentPin, "Current PIN"), .. Hk5PinEncoding.BuildLengthPrefixed(newPin, "New PIN")];
        try
        {
            var reply = new ChangePinReply(await SendAsync(Hk5CommandCode.ChangePin, payload, null, cancellationToken));
            // A reply that arrives but is not a success is reported as Failed and leaves the auth
            // state unchanged.
            if (!reply.IsSuccess)
                return new ChangePinResult.Failed(reply.Status);
            SetAuth(AuthState.Authenticated);
            return new ChangePinResult.Success();
        }
        catch (ControlException ex)
        {
            switch (ex.Status)
            {
                case Hk5StatusCode.ErrPinInvalid:
                    _remainingTotal = ex.PinFailure?.RemainingTotal;
                    SetLockFrom(ex.PinFailure);
                    return new ChangePinResult.WrongCurrentPin(ex.PinFailure?.RemainingSession, ex.PinFailure?.RemainingTotal);
                case Hk5StatusCode.ErrPinAuthBlocked:
                    SetAuth(AuthState.BootLocked);
                    return new ChangePinResult.BootLocked(ex.PinFailure?.RemainingTotal);
                case Hk5StatusCode.ErrPinBlocked:
                    SetAuth(AuthState.FullLocked);
                    return new ChangePinResult.FullLocked();
                // ErrInvalidParam is reported as the new PIN being rejected.
                case Hk5StatusCode.ErrInvalidParam:
                    return new ChangePinResult.NewPinRejected();
                default:
                    return new ChangePinResult.Failed(ex.Status);
            }
        }
    }

    public async Task SetPinAsync(SetPinRequest request, CancellationToken cancellationToken = default)
    {
        // Payload: the PIN token, one byte that is 1 when RequireChange is set and 0 otherwise,
        // then the profile bytes if a profile is given.
        byte[] payload = [.. Hk5PinEncoding.BuildLengthPrefixed(request.NewPin, "PIN"), request.RequireChange ? (byte)1 : (byte)0, .. request.Profile?.ToBytes() ?? []];
        await CommandAsync(Hk5CommandCode.SetPin, payload, cancellationToken);
        // Re-reads the info so the auth state and the cached profile reflect the PIN that was just
        // set.
        await GetDeviceInfoAsync(cancellationToken);
    }

    public async Task<UnlockPukReply> UnlockPukAsync(UnlockPukRequest request, CancellationToken cancellationToken = default)
    {
        // The device profile may ask for a longer PUK than the protocol's minimum.
        int minLength = Math.Max(Hk5CredentialLimits.MinPukLength, (int?)_info?.Profile.PukMinLen ?? 0);
        int length = Hk5PinEncoding.CodePoints(request.Puk);
        // This is a host-side check: a PUK out of range throws here without reaching the device.
        if (length < minLength || length > Hk5CredentialLimits.MaxPukLength)
            throw new ArgumentException($"PUK must be {minLength} to {Hk5CredentialLimits.MaxPukLength} characters.", nameof(request));
        try
        {
            ControlReply reply = await SendAsync(Hk5CommandCode.UnlockPuk, Hk5PinEncoding.BuildLengthPrefixed(request.Puk, "PUK"), null, cancellationToken);
            // Re-reads the info so the lifted lock shows up in the auth state.
            await GetDeviceInfoAsync(cancellationToken);
            return new UnlockPukReply(UnlockPukErrorKind.None, reply.Status);
        }
        catch (ControlException ex)
        {
            // Device refusals become result kinds instead of exceptions; ErrInvalidState is taken
            // to mean the device was not fully locked.
            return new UnlockPukReply(ex.Status switch
            {
                Hk5StatusCode.ErrPukNotSet => UnlockPukErrorKind.PukNotSet,
                Hk5StatusCode.ErrPukInvalid => UnlockPukErrorKind.PukInvalid,
                Hk5StatusCode.ErrPukBlocked => UnlockPukErrorKind.PukBlocked,
                Hk5StatusCode.ErrInvalidState => UnlockPukErrorKind.NotFullLocked,
                _ => UnlockPukErrorKind.Other,
            }, ex.Status);
        }
    }

    public async Task EnsureAuthenticatedAsync(CancellationToken cancellationToken = default)
    {
        // The cached state is checked first, with no round trip; PinChangeRequired is tested
        // before the general check so it gets its own reason.
        if (_auth.Auth == AuthState.PinChangeRequired)
            throw new HwVaultCommandException(Hk5StatusCode.ErrPinChangeRequired, Hk5AuthErrorReason.PinChangeRequired);
        if (_auth.Auth != AuthState.Authenticated)
            throw new HwVaultCommandException(Hk5StatusCode.ErrNotAuthenticated, Hk5AuthErrorReason.NotAuthenticated);
        // The device may have ended the session on its own timeout.
        if ((await GetDeviceInfoAsync(cancellationToken)).PinStatus != Hk5PinAuthStatus.SessionActive)
            throw new HwVaultSessionExpiredException();
    }

    public async Task SyncTimeAsync(CancellationToken cancellationToken = default)
    {
        DateTimeOffset now = _time.GetUtcNow();
        byte[] payload = new byte[4];
        // Sent as 4 bytes: the Unix time in seconds, as a little-endian unsigned 32-bit value.
        BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)now.ToUnixTimeSeconds());
        await CommandAsync(Hk5CommandCode.SyncTime, payload, cancellationToken);
        // Cached only after the device accepted the command, because CommandAsync throws on
        // refusal.
        _deviceTimeUtc = now;
    }

    public async Task SetProfileAsync(SetDeviceProfileRequest request, CancellationToken cancellationToken = default)
    {
        await CommandAsync(Hk5CommandCode.SetDeviceProfile, request.ToBytes(), cancellationToken);
        // Re-reads the info so profile-backed values such as PinMinLength are current.
        await GetDeviceInfoAsync(cancellationToken);
    }

    public async Task<GetDeviceInfoReply> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        // Every call replaces the cache, so each reader of the properties sees the latest reply.
        var info = new GetDeviceInfoReply((await CommandAsync(Hk5CommandCode.GetDeviceInfo, [], cancellationToken))!);
        _info = info;
        _remainingTotal = info.RemainingPinAttemptsTotal;
        // Device PIN status maps to the host auth state; an unrecognised status keeps the current
        // state.
        SetAuth(info.PinStatus switch
        {
            Hk5PinAuthStatus.NotSet => AuthState.Uninitialized,
            // A PIN that must change leaves the device asking for the PIN, as does an expired session.
            Hk5PinAuthStatus.Required => _auth.Auth == AuthState.PinChangeRequired ? AuthState.PinChangeRequired : AuthState.Unauthenticated,
            Hk5PinAuthStatus.SessionActive => AuthState.Authenticated,
            Hk5PinAuthStatus.BootLocked => AuthState.BootLocked,
            Hk5PinAuthStatus.FullLocked => AuthState.FullLocked,
            _ => _auth.Auth,
        });
        return info;
    }

    public async Task<WipeReply> WipeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Passes the UserPresence timeouts; a device ErrPinTimeout is reported as NotConfirmed
            // and any other refusal as Failed.
            ControlReply reply = await SendAsync(Hk5CommandCode.Wipe, [], ControlTimeouts.UserPresence, cancellationToken);
            await GetDeviceInfoAsync(cancellationToken);
            return new WipeReply(WipeOutcome.Wiped, reply.Status);
        }
        catch (ControlException ex)
        {
            return new WipeReply(ex.Status == Hk5StatusCode.ErrPinTimeout ? WipeOutcome.NotConfirmed : WipeOutcome.Failed, ex.Status);
        }
    }

    public async Task<BindServerReply> BindServerAsync(byte[] grant, CancellationToken cancellationToken = default)
    {
        try
        {
            ControlReply reply = await SendAsync(Hk5CommandCode.BindServer, grant, ControlTimeouts.UserPresence, cancellationToken);
            await GetDeviceInfoAsync(cancellationToken);
            // The reply's value is handed back in the result; a refusal returns an empty value
            // instead.
            return new BindServerReply(BindServerOutcome.Bound, reply.Status, reply.Value);
        }
        catch (ControlException ex)
        {
            return new BindServerReply(ex.Status == Hk5StatusCode.ErrPinTimeout ? BindServerOutcome.NotConfirmed : BindServerOutcome.Failed, ex.Status, []);
        }
    }

    public async Task<ServerCommandReply> SendServerCommandAsync(byte[] pdu, CancellationToken cancellationToken = default)
    {
        // This path bypasses SendAsync, so it repeats the host refusal check; ErrNotAuthenticated
        // here becomes a NotAuthenticated outcome instead of a session-expiry error.
        ThrowIfRefused();
        try
        {
            byte[] reply = await _control.SendServerCommandAsync(pdu, ControlTimeouts.UserPresence, cancellationToken);
            // The transport returns only bytes here, so the status is reported as Ok.
            return new ServerCommandReply(ServerCommandOutcome.Applied, Hk5StatusCode.Ok, reply);
        }
        catch (ControlException ex)
        {
            return new ServerCommandReply(ex.Status == Hk5StatusCode.ErrNotAuthenticated ? ServerCommandOutcome.NotAuthenticated : ServerCommandOutcome.Rejected, ex.Status, []);
        }
    }

    public async Task<StorageWriteReply> StorageWriteAsync(StorageWriteRequest request, CancellationToken cancellationToken = default)
    {
        // The reply's first two bytes are read as a little-endian ushort and its third byte as a
        // flag that is true when non-zero.
        byte[] value = (await CommandAsync(Hk5CommandCode.StorageWrite, RecordAddress(request.TableId, request.RecordId, request.Data), cancellationToken))!;
        return new StorageWriteReply(BinaryPrimitives.ReadUInt16LittleEndian(value), value[2] != 0);
    }

    /// <summary>
    /// A no-record answer yields null; every other refusal throws HwVaultCommandException.
    /// </summary>
    public Task<byte[]?> StorageReadAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default) =>
        CommandAsync(Hk5CommandCode.StorageRead, RecordAddress(tableId, recordId), cancellationToken, noRecordIsNull: true);

    /// <summary>
    /// True when the command returned a value; a no-record answer yields null and so false.
    /// </summary>
    public async Task<bool> StorageDeleteAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default) =>
        await CommandAsync(Hk5CommandCode.StorageDelete, RecordAddress(tableId, recordId), cancellationToken, noRecordIsNull: true) is not null;

    public async Task<StorageEnumerateReply> StorageEnumerateAsync(byte tableId, ushort startRecordId, CancellationToken cancellationToken = default)
    {
        // Reply layout: an 8-byte little-endian counter, then entries of id (u16 LE), length (u16
        // LE) and that many data bytes.
        byte[] value = (await CommandAsync(Hk5CommandCode.StorageEnumerate, RecordAddress(tableId, startRecordId), cancellationToken))!;
        var records = new List<StorageRecord>();
        // Walks the entries while a full 4-byte header fits. For example, 19 bytes = 8 + (4+3) +
        // (4+0) gives two records, with 3 and 0 data bytes.
        for (int at = 8; at + 4 <= value.Length; )
        {
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(value.AsSpan(at));
            ushort length = BinaryPrimitives.ReadUInt16LittleEndian(value.AsSpan(at + 2));
            records.Add(new StorageRecord(id, value.AsSpan(at + 4, length).ToArray()));
            at += 4 + length;
        }
        // The counter comes from the first 8 bytes, whatever records follow.
        return new StorageEnumerateReply(records, BinaryPrimitives.ReadUInt64LittleEndian(value));
    }

    /// <summary>The counter rides on every enumerate reply; a page past the last id carries it alone.</summary>
    public async Task<ulong> GetStorageCounterAsync(CancellationToken cancellationToken = default) =>
        (await StorageEnumerateAsync(0, ushort.MaxValue, cancellationToken)).Counter;

    /// <summary>
    /// The code's bytes are decoded as ASCII.
    /// </summary>
    public async Task<string> GetTotpAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default) =>
        Encoding.ASCII.GetString((await CommandAsync(Hk5CommandCode.GetTotp, RecordAddress(tableId, recordId), cancellationToken))!);

    /// <summary>
    /// Layout: table byte, record id as little-endian u16, then any data. For example, table 2 and
    /// record 0x0105 give 02 05 01.
    /// </summary>
    private static byte[] RecordAddress(byte tableId, ushort recordId, byte[]? data = null)
    {
        byte[] payload = new byte[3 + (data?.Length ?? 0)];
        payload[0] = tableId;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(1), recordId);
        data?.CopyTo(payload, 3);
        return payload;
    }

    /// <summary>Sends a command whose refusal is an error: a <see cref="HwVaultCommandException"/>, or null for "no record" when asked.</summary>
    private async Task<byte[]?> CommandAsync(byte cmd, byte[] payload, CancellationToken cancellationToken, bool noRecordIsNull = false)
    {
        try
        {
            // Passing null timeouts selects the transport's default timeouts.
            return (await SendAsync(cmd, payload, null, cancellationToken)).Value;
        }
        catch (ControlException ex) when (noRecordIsNull && ex.Status == Hk5StatusCode.ErrStorageRecordNotFound)
        {
            // Only when the caller asked for it; otherwise the no-record status throws like any
            // other.
            return null;
        }
        catch (ControlException ex)
        {
            // Keeps the device status and sets no AuthReason, so the message names the device
            // status.
            throw new HwVaultCommandException(ex.Status);
        }
    }

    /// <summary>
    /// A vault whose identity did not validate is refused before anything is sent. A "not authenticated" answer inside
    /// an open session means the device's session timed out.
    /// </summary>
    private async Task<ControlReply> SendAsync(byte cmd, byte[] payload, ControlTimeouts? timeouts, CancellationToken cancellationToken)
    {
        ThrowIfRefused();
        try
        {
            // The overload without timeouts leaves the choice of timeout to the transport.
            return timeouts is null
                ? await _control.SendAsync(cmd, payload, cancellationToken)
                : await _control.SendAsync(cmd, payload, timeouts, cancellationToken);
        }
        catch (ControlException ex) when (ex.Status == Hk5StatusCode.ErrNotAuthenticated && _auth.Auth == AuthState.Authenticated)
        {
            // The state changes first, so AuthStateChanged listeners see Unauthenticated before
            // the caller gets the exception. Outside an open session, ErrNotAuthenticated passes
            // through unchanged.
            SetAuth(AuthState.Unauthenticated);
            throw new HwVaultSessionExpiredException();
        }
    }

    /// <summary>
    /// A wrong PIN that used the last try locked the device: no tries left in total is a full lock, none this boot a
    /// boot lock. With tries left, a boot lock held from before the vault's power cycle is over. The tries are reported.
    /// </summary>
    private void SetLockFrom(PinFailureInfo? failure)
    {
        // Total is tested first, so RemainingTotal 0 with RemainingSession 0 gives FullLocked. A
        // null failure falls through to the last branch.
        if (failure?.RemainingTotal == 0)
            SetAuth(AuthState.FullLocked, report: true);
        else if (failure?.RemainingSession == 0)
            SetAuth(AuthState.BootLocked, report: true);
        else
            SetAuth(_auth.Auth == AuthState.BootLocked ? AuthState.Unauthenticated : _auth.Auth, report: true);
    }

    /// <summary>Raises <see cref="AuthStateChanged"/> on a new state, or on every <paramref name="report"/>.</summary>
    private void SetAuth(AuthState state, bool report = false)
    {
        HwVaultAuth previous = _auth;
        if (previous.Auth == state && !report)
            return;
        // A new HwVaultAuth is created on each change, and the event carries both the old and the
        // new object.
        _auth = new HwVaultAuth(state);
        AuthStateChanged?.Invoke(this, new HwVaultAuthStateChangedEventArgs(previous, _auth));
    }
}
