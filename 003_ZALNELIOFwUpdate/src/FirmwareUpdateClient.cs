using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// High-level driver: connect, session, image management, upload, reset.
/// </summary>
/// <remarks>
/// Flow: upload -> test -> reset -> verify the new image runs -> confirm.
/// IMG_TEST marks the image for the next reboot; the reset makes MCUboot swap it in.
/// </remarks>
public sealed class FirmwareUpdateClient : IAsyncDisposable
{
    private readonly ISmpConnector _connector;
    private readonly ILogger _logger;
    private readonly ScanOptions _scanOptions;
    private SmpSession _session;

    private FirmwareUpdateClient(ISmpConnector connector, SmpSession session, ScanOptions scanOptions, ILogger logger)
    {
        _connector = connector;
        _session = session;
        _scanOptions = scanOptions;
        _logger = logger;
    }

    public static Task<FirmwareUpdateClient> ConnectAsync(
        ILogger? logger = null,
        ScanOptions? scanOptions = null,
        CancellationToken cancellationToken = default)
        => ConnectAsync(BluetoothPorts.Connector(logger), logger, scanOptions, cancellationToken);

    /// <summary>
    /// Connect to the panel over USB CDC instead of Bluetooth.
    /// </summary>
    public static Task<FirmwareUpdateClient> ConnectUsbAsync(
        ILogger? logger = null,
        ScanOptions? scanOptions = null,
        CancellationToken cancellationToken = default)
        => ConnectAsync(new UsbSmpConnector(logger: logger), logger, scanOptions, cancellationToken);

    /// <summary>
    /// The connector and scan options are kept because ReconnectAsync uses them again after the
    /// swap reset.
    /// </summary>
    public static async Task<FirmwareUpdateClient> ConnectAsync(
        ISmpConnector connector,
        ILogger? logger = null,
        ScanOptions? scanOptions = null,
        CancellationToken cancellationToken = default)
    {
        logger ??= NullLogger.Instance;
        scanOptions ??= new();
        var transport = await connector.ConnectAsync(scanOptions, cancellationToken).ConfigureAwait(false);
        // The session is handed the transport with ownership, and the client keeps no other
        // reference to it.
        var session = new SmpSession(transport, logger, ownsTransport: true);
        return new FirmwareUpdateClient(connector, session, scanOptions, logger);
    }

    /// <summary>Which image is running and which one awaits the next swap.</summary>
    public Task<ImageState> GetImageStateAsync(CancellationToken cancellationToken = default)
        => _session.ReadImageStateAsync(cancellationToken);

    /// <summary>
    /// Sends a write request that the device is expected to deny; see <see cref="SmpSession.ProbeCommandAsync"/> for the response.
    /// </summary>
    public Task<int> ProbeDeniedCommandAsync(CancellationToken cancellationToken = default) =>
        _session.ProbeCommandAsync(2, 1, 5, cancellationToken);

    /// <summary>
    /// Reads the image state as a side-effect-free probe. A timeout is treated as a closed gate;
    /// every other error propagates.
    /// </summary>
    public async Task<GateStatus> ProbeGateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _session.ReadImageStateAsync(cancellationToken).ConfigureAwait(false);
            return GateStatus.Open;
        }
        catch (SmpTimeoutException)
        {
            return GateStatus.Closed;
        }
    }

    /// <summary>Uploads the image and marks it for test without resetting: MCUboot swaps it on the next reboot.</summary>
    public async Task StageAsync(ReadOnlyMemory<byte> image, UpdateOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new();
        // This is set before the already-running check, so that read also uses the caller's
        // timeout.
        _session.RequestTimeout = options.RequestTimeout; // applies to this connection as well
        await RefuseIfAlreadyRunningAsync(image, cancellationToken).ConfigureAwait(false);
        await _session.UploadAsync(image, progress: null, options, cancellationToken).ConfigureAwait(false);

        // The hash passed to TestImageAsync comes from the device's own report of the secondary
        // slot, not from the image file.
        var state = await _session.ReadImageStateAsync(cancellationToken).ConfigureAwait(false);
        var staged = state.Staged ?? throw new SmpException("The device reports no secondary slot after the upload.");
        await _session.TestImageAsync(staged.Hash, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Complete flow: upload, trial boot, verify and (optionally) make permanent.
    /// The session is newly established after the swap reset (see <see cref="ReconnectAsync"/>).
    /// </summary>
    public async Task<UpdateResult> UpdateAsync(
        ReadOnlyMemory<byte> image,
        IProgress<UploadProgress>? progress = null,
        UpdateOptions? options = null,
        IProgress<UpdateStage>? stages = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new();
        _session.RequestTimeout = options.RequestTimeout;

        // This runs before any upload, because the upload erases the secondary slot.
        await RefuseIfAlreadyRunningAsync(image, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("OTA update: uploading {Bytes} bytes.", image.Length);
        stages?.Report(UpdateStage.Uploading);
        await _session.UploadAsync(image, progress, options, cancellationToken).ConfigureAwait(false);

        stages?.Report(UpdateStage.MarkingForTest);
        var state = await _session.ReadImageStateAsync(cancellationToken).ConfigureAwait(false);
        // This slot is read before the reset. Its hash is what the running image must match
        // afterwards.
        var uploaded = state.Staged ?? throw new SmpException("The device reports no secondary slot after the upload.");
        _logger.LogInformation("Marking image {Hash} for test.", uploaded.HashHex[..16]);
        await _session.TestImageAsync(uploaded.Hash, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Resetting — MCUboot will swap on next boot.");
        stages?.Report(UpdateStage.Resetting);
        await _session.ResetAsync(cancellationToken).ConfigureAwait(false);

        stages?.Report(UpdateStage.Reconnecting);
        await ReconnectAsync(options.SwapWaitTimeout, cancellationToken).ConfigureAwait(false);
        // ReconnectAsync replaced _session, so the caller's timeout is set again on the new one.
        _session.RequestTimeout = options.RequestTimeout;

        // A mismatch means MCUboot kept the previous image. Confirming here would make
        // that one permanent, so refuse before anything becomes irreversible.
        stages?.Report(UpdateStage.Verifying);
        var after = await _session.ReadImageStateAsync(cancellationToken).ConfigureAwait(false);
        // This check also fails when no slot reports itself active.
        if (after.Active is not { } active ||
            !active.Hash.AsSpan().SequenceEqual(uploaded.Hash))
        {
            throw new SmpException(
                $"The device rebooted but is running {DescribeSlot(after.Active)}, not the image just " +
                $"uploaded (v{uploaded.Version}, hash {ShortHash(uploaded.HashHex)}). MCUboot " +
                "refused to swap it in and kept the previous image. The usual causes are downgrade " +
                "prevention - the uploaded version must be the same as the running one or higher - and a signature " +
                "the installed bootloader does not trust. The device log says which.");
        }

        if (!options.Confirm)
        {
            _logger.LogInformation("Swapped to v{Version} (unconfirmed).", active.Version);
            return new UpdateResult(active.Version ?? "?", active.Confirmed, Swapped: true);
        }

        _logger.LogInformation("Confirming image (making permanent).");
        stages?.Report(UpdateStage.Confirming);
        // This is reached only after the running hash equals the uploaded one, so the image
        // running at confirm time is the verified one.
        await _session.ConfirmImageAsync(cancellationToken).ConfigureAwait(false);

        // The state is read again so the result reflects the device after confirming. "?" and
        // false fill in when no active slot or version is reported.
        var final = await _session.ReadImageStateAsync(cancellationToken).ConfigureAwait(false);
        return new UpdateResult(final.Active?.Version ?? "?", final.Active?.Confirmed ?? false, true);
    }

    // After the reset the device reboots, so a new session is needed.
    // Each connect attempt gets at most 10 s and never more than the time left before the deadline.
    private async Task ReconnectAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The device rebooted, so the old session cannot be reused and is released first.
        await _session.DisposeAsync().ConfigureAwait(false);
        var deadline = DateTime.UtcNow + timeout;
        Exception? last = null;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Example: with a 60 s timeout and 52 s already spent, this attempt gets 8 s
                // instead of 10 s.
                var connectBudget = deadline - DateTime.UtcNow;
                var attemptBudget = connectBudget < TimeSpan.FromSeconds(10) ? connectBudget : TimeSpan.FromSeconds(10);

                // Only the device identity and the gate requirement are carried over; stale bonds are not removed again.
                var reconnectScanOptions = new ScanOptions
                {
                    ScanTimeout = attemptBudget,
                    DeviceAddress = _scanOptions.DeviceAddress,
                    UnpairStaleBond = false,
                    RequireOpenGate = _scanOptions.RequireOpenGate,
                };
                var transport = await _connector.ConnectAsync(reconnectScanOptions, cancellationToken).ConfigureAwait(false);
                var session = new SmpSession(transport, _logger, ownsTransport: true);
                // A state read must succeed before _session is replaced, so a device that connects
                // but does not answer counts as a failed attempt.
                try
                {
                    await session.ReadImageStateAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    await session.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
                _session = session;
                _logger.LogInformation("Reconnected to the swapped image.");
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught and propagates. Any other failure is retried after a
                // 1 s pause until the deadline.
                last = ex;
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
        }
        // last is null if the deadline had already passed before the first attempt.
        throw new SmpException("Reconnect after swap timed out.", last);
    }

    /// <summary>
    /// Refuses to upload an image whose hash matches the running one. Images without a readable hash are not checked here.
    /// </summary>
    private async Task RefuseIfAlreadyRunningAsync(ReadOnlyMemory<byte> image, CancellationToken cancellationToken)
    {
        // A null hash skips the check, and the upload goes ahead.
        byte[]? imageHash = McubootImage.TryReadSha256(image.Span);
        if (imageHash is null)
            return;

        // Uploading an identical copy would leave two slots the device cannot tell apart by hash,
        // and the upload erases the secondary slot a revert returns to.
        var state = await _session.ReadImageStateAsync(cancellationToken).ConfigureAwait(false);
        // With no active slot there is nothing to compare against, so the upload is allowed.
        if (state.Active is not { } active ||
            !imageHash.AsSpan().SequenceEqual(active.Hash))
            return;

        throw new SmpException(
            $"The device is already running this exact image (v{active.Version}, hash {ShortHash(active.HashHex)}), so there is nothing to update. Uploading it " +
            "would put an identical copy in the secondary slot, and the device selects images by hash, so it could no longer tell the two apart. " +
            "Refused here rather than after the upload, because uploading erases the secondary slot and would destroy the image a revert returns to.");
    }

    private static string DescribeSlot(ImageSlot? slot) =>
        slot is { } s ? $"v{s.Version} (hash {ShortHash(s.HashHex)})" : "no active image";

    /// <summary>
    /// Hashes are shown by their first 16 characters. Shorter strings are returned unchanged.
    /// </summary>
    private static string ShortHash(string hex) => hex.Length > 16 ? hex[..16] : hex;

    public ValueTask DisposeAsync() => _session.DisposeAsync();
}

/// <param name="Image">Index of the image set (0, or 1 for the second core on multi-image targets).</param>
/// <param name="Slot">0 = primary, 1 = secondary (staging).</param>
/// <param name="Hash">The slot's image hash (array identity does not compare by value in a record).</param>
/// <param name="Pending">Set when the image is marked for test.</param>
/// <param name="Confirmed">Set once the image has been made permanent.</param>
public sealed record ImageSlot(
    int Image,
    int Slot,
    string? Version,
    byte[] Hash,
    bool Bootable,
    bool Pending,
    bool Confirmed,
    bool Active,
    bool Permanent)
{
    /// <summary>
    /// Uppercase hex, two characters per hash byte.
    /// </summary>
    public string HashHex => Convert.ToHexString(Hash);
}

/// <summary>
/// Example: with image 0 slot 0 active, Staged is image 0 slot 1 if the device reports it,
/// otherwise null.
/// </summary>
public sealed class ImageState(IReadOnlyList<ImageSlot> slots)
{
    public IReadOnlyList<ImageSlot> Slots { get; } = slots;
    /// <summary>
    /// This is the first slot flagged active, or null if none is.
    /// </summary>
    public ImageSlot? Active => Slots.FirstOrDefault(static s => s.Active);

    /// <summary>
    /// The inactive secondary slot of the active image set (image 0 if no slot is active).
    /// </summary>
    public ImageSlot? Staged => Slots.FirstOrDefault(
        s => s.Slot == 1 && !s.Active && s.Image == (Active?.Image ?? 0));
}
