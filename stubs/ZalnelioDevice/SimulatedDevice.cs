// Stands in for: one ZALNELIO key or dongle on USB (vendor 0x1915): MCUboot's SMP image manager
// (image state, upload, test, confirm, reset with the swap on the next boot, revert of an
// unconfirmed image), the key's binary command port, the dongle's text command port, the stored
// log served as pages, and the live log of a beta image.
using System.Buffers.Binary;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZalnelioDevice;

public sealed class SimulatedDevice
{
    private const int LogCapacity = 64;
    private readonly object _sync = new();
    private byte[]? _upload;
    private int _uploadOffset;

    public required string Location { get; init; }
    public required string Serial { get; init; }
    public string ModelCode { get; init; } = "ZALNELIO0";
    public uint Epoch { get; init; } = 7;
    public bool BetaImage { get; init; } = true;
    public required byte[] Primary { get; set; }
    public bool PrimaryConfirmed { get; set; } = true;
    public byte[]? Secondary { get; set; }
    public bool SecondaryPending { get; set; }
    public int Boot { get; set; } = 1;
    public List<LogRecord> Log { get; set; } = [];
    public uint NextSeq { get; set; }
    public TimeSpan BootDelay { get; set; } = TimeSpan.FromSeconds(1);

    public bool Online { get; private set; } = true;
    public DateTime BootedAt { get; private set; } = DateTime.UtcNow;

    /// <summary>The running variant, read off the running image.</summary>
    public string Variant => McubootImageBuilder.Inspect(Primary).Variant ?? "SECKEY";
    public int ProductId => Variant == "DONGLE" ? 0x520D : 0x520C;
    public string Version => McubootImageBuilder.Inspect(Primary).Version;

    public sealed record LogRecord(uint Seq, uint BootEpoch, ulong UptimeMs, byte[] Bytes);

    public void AddLog(string text) => AddLog(Encoding.UTF8.GetBytes(text));

    public void AddLog(byte[] bytes)
    {
        lock (_sync)
        {
            Log.Add(new LogRecord(NextSeq++, (uint)Boot, (ulong)(DateTime.UtcNow - BootedAt).TotalMilliseconds, bytes));
            if (Log.Count > LogCapacity) Log.RemoveAt(0);
        }
    }

    // ---------- SMP ----------

    /// <summary>Answers one SMP request frame; a reset drops the device off USB once its reply is out.</summary>
    public byte[] HandleSmp(byte[] frame)
    {
        byte op = frame[0], seq = frame[6], id = frame[7];
        int group = frame[4] << 8 | frame[5];
        var request = ReadMap(frame.AsSpan(8, frame[2] << 8 | frame[3]).ToArray());
        var reply = new CborWriter();
        lock (_sync)
        {
            if (group == 1 && id == 0 && op == 0) WriteState(reply);
            else if (group == 1 && id == 0 && op == 2) WriteRc(reply, MarkImage(request));
            else if (group == 1 && id == 1 && op == 2) Upload(request, reply);
            else if (group == 0 && id == 5 && op == 2) { WriteRc(reply, 0); _ = ResetAsync(); }
            else WriteRc(reply, 8); // MGMT_ERR_ENOTSUP
        }
        var payload = reply.Encode();
        var response = new byte[8 + payload.Length];
        response[0] = (byte)(op + 1);
        response[2] = (byte)(payload.Length >> 8); response[3] = (byte)payload.Length;
        response[4] = frame[4]; response[5] = frame[5]; response[6] = seq; response[7] = id;
        payload.CopyTo(response, 8);
        return response;
    }

    private void WriteState(CborWriter w)
    {
        w.WriteStartMap(null);
        w.WriteTextString("images");
        w.WriteStartArray(null);
        WriteSlot(w, 0, Primary, active: true, confirmed: PrimaryConfirmed, pending: false);
        if (Secondary is { } staged) WriteSlot(w, 1, staged, active: false, confirmed: false, pending: SecondaryPending);
        w.WriteEndArray();
        w.WriteEndMap();
    }

    private static void WriteSlot(CborWriter w, int slot, byte[] image, bool active, bool confirmed, bool pending)
    {
        var (version, hash, valid, _) = McubootImageBuilder.Inspect(image);
        // As MCUmgr's image manager, a slot whose image (its header and hash) can't be read is not listed.
        if (hash.Length == 0) return;
        w.WriteStartMap(9);
        w.WriteTextString("image"); w.WriteInt32(0);
        w.WriteTextString("slot"); w.WriteInt32(slot);
        w.WriteTextString("version"); w.WriteTextString(version);
        w.WriteTextString("hash"); w.WriteByteString(hash);
        w.WriteTextString("bootable"); w.WriteBoolean(valid);
        w.WriteTextString("pending"); w.WriteBoolean(pending);
        w.WriteTextString("confirmed"); w.WriteBoolean(confirmed);
        w.WriteTextString("active"); w.WriteBoolean(active);
        w.WriteTextString("permanent"); w.WriteBoolean(false);
        w.WriteEndMap();
    }

    private static void WriteRc(CborWriter w, int rc)
    {
        w.WriteStartMap(1);
        w.WriteTextString("rc"); w.WriteInt32(rc);
        w.WriteEndMap();
    }

    /// <summary>confirm:true confirms the running image; confirm:false marks the staged image whose hash is given.</summary>
    private int MarkImage(Dictionary<string, object?> request)
    {
        if (request.GetValueOrDefault("confirm") is true)
        {
            PrimaryConfirmed = true;
            AddLog($"ZALNELIO DFU confirmed {Version}");
            return 0;
        }
        if (Secondary is not { } staged || request.GetValueOrDefault("hash") is not byte[] hash
            || !McubootImageBuilder.Inspect(staged).Hash.AsSpan().SequenceEqual(hash))
            return 3; // MGMT_ERR_EINVAL: no such image
        SecondaryPending = true;
        return 0;
    }

    private void Upload(Dictionary<string, object?> request, CborWriter reply)
    {
        int off = Convert.ToInt32(request.GetValueOrDefault("off") ?? 0UL);
        var data = request.GetValueOrDefault("data") as byte[] ?? [];
        if (off == 0)
        {
            _upload = new byte[Convert.ToInt32(request.GetValueOrDefault("len") ?? 0UL)];
            _uploadOffset = 0;
            Secondary = null;
            SecondaryPending = false;
        }
        if (_upload is null || off != _uploadOffset || off + data.Length > _upload.Length)
        {
            WriteRc(reply, 3);
            return;
        }
        data.CopyTo(_upload, off);
        _uploadOffset += data.Length;
        if (_uploadOffset == _upload.Length)
        {
            Secondary = _upload;
            _upload = null;
        }
        reply.WriteStartMap(2);
        reply.WriteTextString("rc"); reply.WriteInt32(0);
        reply.WriteTextString("off"); reply.WriteInt32(_uploadOffset);
        reply.WriteEndMap();
    }

    /// <summary>
    /// Drops off USB, then boots as MCUboot would: a pending image that is valid and not older is
    /// swapped in unconfirmed; an unconfirmed running image is reverted.
    /// </summary>
    public Task ResetAsync()
    {
        lock (_sync) Online = false;
        return Task.Run(BootAsync);
    }

    private async Task BootAsync()
    {
        await Task.Delay(BootDelay).ConfigureAwait(false);
        lock (_sync)
        {
            var running = McubootImageBuilder.Inspect(Primary);
            if (Secondary is { } staged && SecondaryPending)
            {
                var next = McubootImageBuilder.Inspect(staged);
                if (next.Valid && Compare(next.Version, running.Version) >= 0)
                    (Primary, Secondary, PrimaryConfirmed) = (staged, Primary, false);
                else
                    AddLog($"ZALNELIO DFU refused {next.Version}: {(next.Valid ? "older than the running image" : "hash mismatch")}");
            }
            else if (!PrimaryConfirmed && Secondary is { } previous)
                (Primary, Secondary, PrimaryConfirmed) = (previous, Primary, true);
            SecondaryPending = false;
            Boot++;
            BootedAt = DateTime.UtcNow;
            Online = true;
            AddLog($"ZALNELIO RESET boot {Boot}: running {Variant} {Version}");
        }
    }

    private static int Compare(string a, string b) =>
        System.Version.Parse(a.Split('+')[0]).CompareTo(System.Version.Parse(b.Split('+')[0]));

    private static Dictionary<string, object?> ReadMap(byte[] cbor)
    {
        var map = new Dictionary<string, object?>();
        var r = new CborReader(cbor);
        r.ReadStartMap();
        while (r.PeekState() != CborReaderState.EndMap)
        {
            var key = r.ReadTextString();
            map[key] = r.PeekState() switch
            {
                CborReaderState.UnsignedInteger => r.ReadUInt64(),
                CborReaderState.ByteString => r.ReadByteString(),
                CborReaderState.TextString => r.ReadTextString(),
                CborReaderState.Boolean => r.ReadBoolean(),
                _ => Skip(r),
            };
        }
        return map;
    }

    private static object? Skip(CborReader r) { r.SkipValue(); return null; }

    // ---------- the key's command port ----------

    private static readonly ECDsa IdentityKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Answers one command: status byte and reply data.</summary>
    public (byte Status, byte[] Data) HandleCommand(byte command, byte[] data)
    {
        switch (command)
        {
            case 0x40: return (1, [(byte)0x09]); // serial programmed, provisioned
            case 0x02:
            {
                var fields = new List<byte>();
                void Text(byte tag, string value) { var b = Encoding.UTF8.GetBytes(value); fields.Add(tag); fields.Add((byte)b.Length); fields.AddRange(b); }
                Text(1, Serial); Text(2, Variant); Text(3, Version); Text(4, ModelCode);
                fields.AddRange([5, 4, .. BitConverter.GetBytes(Epoch)]);
                var signed = fields.ToArray();
                return (1, [64, .. IdentityKey.SignData(signed, HashAlgorithmName.SHA256), .. signed]);
            }
            case 0x15:
            {
                var request = new CertificateRequest($"CN={Serial}", IdentityKey, HashAlgorithmName.SHA256);
                using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                return (1, cert.RawData);
            }
            case 0x44 when data.Length == 6:
                return (1, LogPage(BinaryPrimitives.ReadUInt32LittleEndian(data), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)), 240));
            case 0x44: return (3, []);
            default: return (11, []);
        }
    }

    // ---------- the dongle's text command port ----------

    /// <summary>Answers one line of the dongle's text protocol with its reply lines.</summary>
    public IReadOnlyList<string> HandleLine(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words is ["version"])
            return ["*** ZALNELIO dongle ***", $"OK variant={Variant.ToLowerInvariant()} version={Version} serial={Serial} model={ModelCode}"];
        if (words is ["log", var s, var o])
            return uint.TryParse(s, out var seq) && ushort.TryParse(o, out var off)
                ? ["OK " + Convert.ToHexString(LogPage(seq, off, 120))]
                : ["ERR bad arguments"];
        return ["ERR unknown command"];
    }

    // ---------- the stored log ----------

    /// <summary>
    /// One page from <paramref name="fromSeq"/> at <paramref name="fromOffset"/>: records cut into
    /// chunks to fit <paramref name="size"/> bytes; End once the newest record's last byte is in.
    /// Past the newest seq, only the header and its counts.
    /// </summary>
    public byte[] LogPage(uint fromSeq, ushort fromOffset, int size)
    {
        lock (_sync)
        {
            var page = new List<byte>(new byte[18]);
            uint oldest = Log.Count > 0 ? Log[0].Seq : NextSeq, newest = NextSeq - 1;
            bool end = true;
            foreach (var record in Log.Where(r => r.Seq >= fromSeq))
            {
                int offset = record.Seq == fromSeq ? fromOffset : 0;
                int room = size - page.Count - 22;
                if (room <= 0) { end = false; break; }
                int take = Math.Min(room, record.Bytes.Length - offset);
                var entry = new byte[22];
                BinaryPrimitives.WriteUInt32LittleEndian(entry, record.Seq);
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(4), record.BootEpoch);
                BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(8), record.UptimeMs);
                BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(16), (ushort)record.Bytes.Length);
                BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(18), (ushort)offset);
                BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(20), (ushort)take);
                page.AddRange(entry);
                page.AddRange(record.Bytes.AsSpan(offset, take).ToArray());
                if (offset + take < record.Bytes.Length) { end = false; break; }
            }
            var header = page.ToArray();
            header[0] = 1;
            header[1] = (byte)((end ? 1 : 0) | (fromSeq > 0 && fromSeq < oldest ? 2 : 0));
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(2), (uint)Log.Count);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(6), oldest);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(10), newest);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(14), (uint)Boot);
            return header;
        }
    }

    // ---------- the live log ----------

    /// <summary>
    /// The n-th line the running firmware prints on its live log port: the boot banner, then a
    /// heartbeat a second, every fourth a warning; Zephyr's colour escapes and CR LF included.
    /// </summary>
    public string LiveLine(int n, TimeSpan uptime)
    {
        var stamp = $"[{uptime:hh\\:mm\\:ss\\.fff},000]";
        return n switch
        {
            0 => $"*** Booting ZALNELIO {Variant} {Version} (boot {Boot}) ***\r\n",
            _ when n % 4 == 0 => $"\x1B[1;33m{stamp} <wrn> power: supply at {3300 - n} mV\x1B[0m\r\n",
            _ => $"{stamp} <inf> main: heartbeat {n}\r\n",
        };
    }
}
