using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZALNELIO.FwUpdate;

/// <summary>An SMP operation failed or timed out.</summary>
public class SmpException : Exception
{
    /// <summary>Creates the exception.</summary>
    public SmpException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>An SMP request timed out without a response.</summary>
public sealed class SmpTimeoutException : SmpException
{
    /// <summary>The SMP group (command scope) that was addressed.</summary>
    public int Group { get; }
    /// <summary>The command identifier that was addressed.</summary>
    public int Id { get; }
    /// <inheritdoc/>
    public SmpTimeoutException(int group, int id) : base($"SMP request timed out (group {group}, id {id}).") { Group = group; Id = id; }
}

/// <summary>An SMP command completed with a non-zero return code.</summary>
public sealed class SmpErrorException : SmpException
{
    /// <summary>The device's SMP return code.</summary>
    public int Rc { get; }
    /// <summary>The SMP group (command scope).</summary>
    public int Group { get; }
    /// <summary>The command identifier.</summary>
    public int Id { get; }
    /// <inheritdoc/>
    public SmpErrorException(int rc, int group, int id) : base($"SMP command failed with rc={rc} (group {group}, id {id}).") { Rc = rc; Group = group; Id = id; }
}

/// <summary>SMP opcodes and the groups/IDs this client uses.</summary>
internal static class SmpProtocol
{
    public const int HeaderSize = 8;
    public const byte OpRead = 0, OpWrite = 2;
    public const ushort GroupOs = 0, GroupImage = 1;
    public const byte OsIdReset = 5;
    public const byte ImageIdState = 0, ImageIdUpload = 1, ImageIdErase = 5;

    /// <summary>Writes the 8-byte header into <paramref name="frame"/>; the payload must already follow at offset 8.</summary>
    public static void WriteHeader(Span<byte> frame, byte op, ushort group, byte seq, byte id, int payloadLength)
    {
        frame[0] = op; frame[1] = 0;
        // Length and group are big-endian, so a 300-byte payload gives 0x01 0x2C in bytes 2 and 3.
        frame[2] = (byte)(payloadLength >> 8); frame[3] = (byte)payloadLength;
        frame[4] = (byte)(group >> 8); frame[5] = (byte)group;
        frame[6] = seq; frame[7] = id;
    }

    public static int PayloadLength(ReadOnlySpan<byte> header) => (header[2] << 8) | header[3];
    public static byte Sequence(ReadOnlySpan<byte> header) => header[6];
}

/// <summary>
/// One SMP conversation over an <see cref="ISmpTransport"/>: request/response matched by sequence
/// number, with the device's response fragments reassembled first.
/// </summary>
public sealed class SmpSession : IAsyncDisposable
{
    /// <summary>
    /// The device's SMP receive buffer, in bytes. Upload requests are sized so that a whole
    /// request fits into it.
    /// </summary>
    private const int DeviceNetbufSize = 1230;

    /// <summary>
    /// CBOR overhead of the first upload request, which also carries the metadata keys
    /// (<c>"image"</c>, <c>"len"</c> and <c>"sha"</c>) besides <c>"off"</c> and <c>"data"</c>.
    /// </summary>
    private const int UploadCborOverheadFirst = 68;

    /// <summary>
    /// CBOR overhead of the follow-on upload requests: a 2-pair map (<c>"data"</c> +
    /// <c>"off"</c>) — the key text plus bstr/uint headers.
    /// </summary>
    private const int UploadCborOverheadRest = 18;

    private const int MinUploadChunk = 128;

    private readonly ISmpTransport _transport;
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private readonly List<byte> _rx = new();
    private readonly Dictionary<byte, TaskCompletionSource<Dictionary<string, object?>>> _waiters = new();
    private readonly HashSet<byte> _abandoned = new();
    private readonly bool _ownsTransport;
    private byte _seq;

    /// <summary>
    /// The empty CBOR map (major 5, zero pairs), sent as the payload of requests that take no
    /// arguments.
    /// </summary>
    private static readonly byte[] EmptyMap = { 0xA0 };

    /// <summary>How long a request waits for its response by default; raise it for slow links or large images.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Wraps <paramref name="transport"/>. The session subscribes to its
    /// <see cref="ISmpTransport.NotificationReceived"/>. By default the session
    /// owns the transport and disposes it; pass <c>ownsTransport: false</c> to use a
    /// transport whose lifetime is managed elsewhere.
    /// </summary>
    public SmpSession(ISmpTransport transport, ILogger? logger = null, bool ownsTransport = true)
    {
        _transport = transport;
        _logger = logger ?? NullLogger.Instance;
        _ownsTransport = ownsTransport;
        _transport.NotificationReceived += OnNotification;
    }

    // ---------- high-level image operations ----------

    /// <summary>Reads the device's image slot table (<c>SMP_IMG_MGMT_ID_STATE</c>).</summary>
    public async Task<ImageState> ReadImageStateAsync(CancellationToken cancellationToken = default)
    {
        var resp = await CheckedRequestAsync(SmpProtocol.OpRead, SmpProtocol.GroupImage,
            SmpProtocol.ImageIdState, EmptyMap, RequestTimeout, cancellationToken).ConfigureAwait(false);
        return MapImageState(resp);
    }

    /// <summary>
    /// Streams <paramref name="image"/> to the device (<c>SMP_IMG_MGMT_ID_UPLOAD</c>), reporting
    /// <see cref="UploadProgress"/> per acknowledged chunk. <paramref name="options"/> supplies the
    /// chunk size and per-chunk timeout.
    /// </summary>
    public async Task UploadAsync(ReadOnlyMemory<byte> image, IProgress<UploadProgress> progress,
        UpdateOptions options, CancellationToken cancellationToken = default)
    {
        var img = image.ToArray();
        var sha = System.Security.Cryptography.SHA256.HashData(img);
        // A configured chunk size is used as is (the first chunk capped at 1154 bytes); otherwise
        // the chunk is derived from the device buffer and the transport's write size. The first
        // request carries the metadata keys, so its chunk runs a little smaller.
        int chunk, firstChunk;
        if (options.ChunkSize > 0) { chunk = options.ChunkSize; firstChunk = Math.Min(chunk, 1154); }
        else { chunk = DeriveUploadChunk(); firstChunk = FirstUploadChunk(chunk); }
        _logger.LogDebug("SMP upload starting: {Bytes} bytes, chunk {Chunk} (first {First})", img.Length, chunk, firstChunk);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int off = 0;
        while (off < img.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool first = off == 0;
            // The last chunk takes whatever remains, so it may be shorter than chunk.
            int take = Math.Min(first ? firstChunk : chunk, img.Length - off);

            var payload = new List<byte>();
            // The first request has five pairs (image, len, sha, off, data) and later ones have
            // two. The count must match the keys written below.
            Cbor.WriteMapHeader(payload, first ? 5 : 2);
            if (first)
            {
                Cbor.WriteText(payload, "image"); Cbor.WriteUInt(payload, 0);
                Cbor.WriteText(payload, "len"); Cbor.WriteUInt(payload, (ulong)img.Length);
                // The hash covers the whole image and is computed once, before the loop.
                Cbor.WriteText(payload, "sha"); Cbor.WriteBytes(payload, sha);
            }
            Cbor.WriteText(payload, "off"); Cbor.WriteUInt(payload, (ulong)off);
            Cbor.WriteText(payload, "data"); Cbor.WriteBytes(payload, img.AsSpan(off, take));

            var resp = await CheckedRequestAsync(SmpProtocol.OpWrite, SmpProtocol.GroupImage,
                SmpProtocol.ImageIdUpload, payload.ToArray(), options.UploadChunkTimeout, cancellationToken).ConfigureAwait(false);
            // The device's reported offset picks the next chunk, so the loop follows the device.
            // Without "off" the offset advances by the bytes just sent.
            off = resp.TryGetValue("off", out var o) && o is not null ? Convert.ToInt32(o) : (off + take);
            // progress may be null.
            progress?.Report(new UploadProgress(off, img.Length, sw.Elapsed));
        }
        _logger.LogDebug("SMP upload complete in {Seconds:F1}s", sw.Elapsed.TotalSeconds);
    }

    /// <summary>Marks an uploaded image bootable, for the next reboot only.</summary>
    public async Task TestImageAsync(byte[] hash, CancellationToken cancellationToken = default)
    {
        var payload = new List<byte>();
        Cbor.WriteMapHeader(payload, 2);
        Cbor.WriteText(payload, "hash"); Cbor.WriteBytes(payload, hash);
        Cbor.WriteText(payload, "confirm"); Cbor.WriteBool(payload, false);
        await CheckedRequestAsync(SmpProtocol.OpWrite, SmpProtocol.GroupImage,
            SmpProtocol.ImageIdState, payload.ToArray(), RequestTimeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Permanently confirms the running image (<c>confirm:true</c>), cancelling any revert.</summary>
    public async Task ConfirmImageAsync(CancellationToken cancellationToken = default)
    {
        var payload = new List<byte>();
        Cbor.WriteMapHeader(payload, 1);
        Cbor.WriteText(payload, "confirm"); Cbor.WriteBool(payload, true);
        await CheckedRequestAsync(SmpProtocol.OpWrite, SmpProtocol.GroupImage,
            SmpProtocol.ImageIdState, payload.ToArray(), RequestTimeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Asks the device to reboot (<c>SMP_OS_MGMT_ID_RESET</c>); a missing response is expected.</summary>
    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A plain request, so a non-zero rc is not thrown here. The fixed 3-second wait
            // ignores RequestTimeout.
            await RequestAsync(SmpProtocol.OpWrite, SmpProtocol.GroupOs,
                SmpProtocol.OsIdReset, EmptyMap, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        }
        catch (SmpTimeoutException)
        {
            _logger.LogDebug("Reset issued (no response — device rebooting).");
        }
    }

    /// <summary>
    /// Returns the device's raw return code for a request with an empty payload — used to detect
    /// whether the device supports a command.
    /// </summary>
    public async Task<int> ProbeCommandAsync(byte op, ushort group, byte id, CancellationToken cancellationToken = default)
    {
        var resp = await RequestAsync(op, group, id, EmptyMap, RequestTimeout, cancellationToken).ConfigureAwait(false);
        // A response with no "rc" key counts as 0.
        return Rc(resp);
    }

    // ---------- plumbing ----------

    /// <summary>
    /// Derives the upload chunk size from the device's fixed 1230-byte SMP buffer and the
    /// transport's write size: <c>netbuf / mtu</c> whole frames per request, capped at the
    /// buffer, minus the SMP header and the follow-on CBOR overhead.
    /// </summary>
    private int DeriveUploadChunk()
    {
        // A zero or negative write size is treated as 1, so the divisions below are defined.
        int mtu = Math.Max(1, _transport.MaxWriteSize);
        int frames = Math.Max(1, DeviceNetbufSize / mtu);
        int netbuf = Math.Min(frames * mtu, DeviceNetbufSize);
        // With a 244-byte write size: 1230 / 244 = 5 frames, 5 × 244 = 1220, and 1220 - 8 - 18 =
        // 1194. A write size above 1230 still counts as one frame, capped at 1230, giving 1204.
        return Math.Max(MinUploadChunk, netbuf - SmpProtocol.HeaderSize - UploadCborOverheadRest);
    }

    /// <summary>The follow-on chunk size minus the extra CBOR overhead the metadata keys cost the first request; floored like the main size.</summary>
    private static int FirstUploadChunk(int chunk) => Math.Max(MinUploadChunk, chunk - (UploadCborOverheadFirst - UploadCborOverheadRest));

    private async Task<Dictionary<string, object?>> CheckedRequestAsync(byte op, ushort group, byte id, byte[] cbor,
        TimeSpan timeout, CancellationToken ct)
    {
        var resp = await RequestAsync(op, group, id, cbor, timeout, ct).ConfigureAwait(false);
        int rc = Rc(resp);
        // Only a non-zero rc fails; a response without rc passes.
        if (rc != 0) throw new SmpErrorException(rc, group, id);
        return resp;
    }

    private async Task<Dictionary<string, object?>> RequestAsync(byte op, ushort group, byte id, byte[] cbor,
        TimeSpan timeout, CancellationToken ct)
    {
        byte seq;
        var tcs = new TaskCompletionSource<Dictionary<string, object?>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the frame is sent, so a response that arrives at once
        // still finds it.
        lock (_sync)
        {
            seq = NextSeq();
            _waiters[seq] = tcs;
        }

        var frame = new byte[SmpProtocol.HeaderSize + cbor.Length];
        SmpProtocol.WriteHeader(frame, op, group, seq, id, cbor.Length);
        Array.Copy(cbor, 0, frame, SmpProtocol.HeaderSize, cbor.Length);

        try { await _transport.SendFrameAsync(frame, ct).ConfigureAwait(false); }
        catch { lock (_sync) _waiters.Remove(seq); throw; }

        // Timeout and caller cancellation share one token. The catch clauses below tell them apart
        // by checking ct.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        using var reg = timeoutCts.Token.Register(() =>
        {
            // Abandon the waiter *and* remember the sequence number: a late response for it is
            // silently discarded (rather than mistaken for the answer to some later request), and
            // the number stays off-limits until the device's reply finally lands — otherwise a
            // slow device's seq-consuming write could collide with a still-outstanding request.
            lock (_sync)
            {
                // If the response already completed the waiter, Remove fails and the number is not
                // marked abandoned.
                if (_waiters.Remove(seq))
                {
                    _abandoned.Add(seq);
                }
            }
            tcs.TrySetCanceled();
        });

        try { return await tcs.Task.ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { throw new SmpTimeoutException(group, id); }
    }

    private void OnNotification(object? sender, ReadOnlyMemory<byte> fragment)
    {
        List<(TaskCompletionSource<Dictionary<string, object?>> Waiter, Dictionary<string, object?> Result)>? completed = null;
        lock (_sync)
        {
            _rx.AddRange(fragment.ToArray());
            // One fragment may hold several frames, or one frame may span many fragments. The loop
            // runs until less than a whole frame is buffered.
            while (_rx.Count >= SmpProtocol.HeaderSize)
            {
                int payloadLen = (_rx[2] << 8) | _rx[3];
                int frameLen = SmpProtocol.HeaderSize + payloadLen;
                if (_rx.Count < frameLen) break;

                byte seq = _rx[6];
                var payload = new byte[payloadLen];
                _rx.CopyTo(SmpProtocol.HeaderSize, payload, 0, payloadLen);
                // The frame is removed before decoding, so a malformed payload never stalls later
                // frames.
                _rx.RemoveRange(0, frameLen);

                if (_waiters.Remove(seq, out var waiter))
                {
                    Dictionary<string, object?> decoded;
                    try
                    {
                        decoded = Cbor.Decode(payload) as Dictionary<string, object?> ?? new Dictionary<string, object?>();
                    }
                    catch (FormatException ex)
                    {
                        _logger.LogDebug("Malformed SMP response for seq {Seq}.", seq);
                        waiter.TrySetException(new SmpException("Malformed SMP response.", ex));
                        continue;
                    }
                    (completed ??= new()).Add((waiter, decoded));
                }
                else if (_abandoned.Remove(seq))
                {
                    _logger.LogDebug("Discarded a late SMP response for seq {Seq}.", seq);
                }
                // else: a response for a sequence number we never used — ignore it.
            }
        }
        // Results are set only after the lock is released.
        if (completed is not null)
            foreach (var (waiter, result) in completed)
                waiter.TrySetResult(result);
    }

    private byte NextSeq()
    {
        // At most 256 tries visits every byte value once, with _seq wrapping from 255 to 0.
        // Numbers still awaited or abandoned are skipped.
        for (int i = 0; i < 256; i++)
        {
            var s = _seq++;
            if (!_waiters.ContainsKey(s) && !_abandoned.Contains(s)) return s;
        }
        // Reached only when all 256 numbers are held by waiters or abandoned requests.
        throw new SmpException($"No free SMP sequence number: {_waiters.Count} outstanding, {_abandoned.Count} awaiting a late response.");
    }

    private static int Rc(Dictionary<string, object?> m) => m.TryGetValue("rc", out var v) && v is not null ? Convert.ToInt32(v) : 0;

    private static ImageState MapImageState(Dictionary<string, object?> resp)
    {
        var slots = new List<ImageSlot>();
        // A missing images list yields no slots, and entries that are not maps are skipped.
        if (resp.TryGetValue("images", out var imgs) && imgs is List<object?> list)
        {
            foreach (var e in list.OfType<Dictionary<string, object?>>())
            {
                slots.Add(new ImageSlot(
                    GetInt(e, "image"), GetInt(e, "slot"), GetStr(e, "version"),
                    GetBytes(e, "hash"), GetBool(e, "bootable"), GetBool(e, "pending"),
                    GetBool(e, "confirmed"), GetBool(e, "active"), GetBool(e, "permanent")));
            }
        }
        return new ImageState(slots);
    }

    /// <summary>
    /// Missing keys give 0, "", an empty array or false. Convert.ToInt32 throws OverflowException
    /// for values outside the int range.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> e, string k) => e.TryGetValue(k, out var v) && v is not null ? Convert.ToInt32(v) : 0;
    private static string GetStr(Dictionary<string, object?> e, string k) => e.TryGetValue(k, out var v) ? v?.ToString() ?? "" : "";
    private static byte[] GetBytes(Dictionary<string, object?> e, string k) => e.TryGetValue(k, out var v) && v is byte[] b ? b : Array.Empty<byte>();
    private static bool GetBool(Dictionary<string, object?> e, string k) => e.TryGetValue(k, out var v) && v is bool b && b;

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first, so no further notifications reach this session while waiters are
        // cancelled.
        _transport.NotificationReceived -= OnNotification;
        List<TaskCompletionSource<Dictionary<string, object?>>> waiters;
        lock (_sync) { waiters = _waiters.Values.ToList(); _waiters.Clear(); }
        // Each cancelled waiter's RequestAsync throws SmpTimeoutException unless its own token was
        // cancelled.
        foreach (var w in waiters) w.TrySetCanceled();
        // A transport passed with ownsTransport: false is left open.
        if (_ownsTransport) await _transport.DisposeAsync().ConfigureAwait(false);
    }
}
