// Stand-in for a hardware vault on the far side of the secure link: it answers the control plane
// (IControlTransport) from its own state - identity (a certificate from its VaultRoot for the key that signs its
// device-info record), PIN tries per boot and in total, locks, a PIN that
// must change, the device profile and session timeout, storage tables with a change counter, TOTP from
// stored secrets (RFC 6238), wipe, server binding and its clock - and pushes RSSI, battery and button
// reports. The PAKE handshake and the encrypted envelope are not simulated: the link hands commands over as is.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using SolriRio.Common.PasswordManager.Storage;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Control;
using ZALNELIO.SDK.Client.DeviceStatus;
using ZALNELIO.SDK.Client.Protocol;
using ZalnelioDevice;

namespace HwVaultSim;

public sealed class SimulatedVault(string serialNumber, ulong bluetoothAddress, TimeProvider? time = null)
{
    private const int MaxRecordSize = 16 * 1024;
    private const int EnumeratePageSize = 16;
    private const byte PukMinLength = 8, PukAttemptsMax = 10;

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly SortedDictionary<(byte Table, ushort Record), byte[]> _records = new();
    private readonly object _gate = new();
    private byte[]? _pin;
    private bool _changeRequired;
    private int _bootTriesLeft = 3, _totalTriesLeft = 8, _pukTriesLeft = PukAttemptsMax;
    private bool _sessionOpen;
    private DateTimeOffset _sessionStart, _lastActivity;
    private byte _pinMinLength = 4;
    private ushort _sessionTimeoutSec = 300;
    private byte _sessionTimeoutType;
    private ulong _storageCounter;
    private uint _epoch = 1;
    private string _serverLabel = string.Empty;
    private TimeSpan? _clockOffset;
    private byte[]? _certificate;

    public string SerialNumber { get; } = serialNumber;
    public ulong BluetoothAddress { get; } = bluetoothAddress;
    public string Name { get; init; } = "Vault " + serialNumber;

    /// <summary>Its firmware and MCUboot's image manager (SMP), as the simulated ZALNELIO key has them; it reports the version it runs.</summary>
    public SimulatedDevice Firmware { get; } = new() { Location = "PCIROOT(0)#USB(2)", Serial = serialNumber, ModelCode = "HK5", Primary = McubootImageBuilder.Firmware("SECKEY", "1.4.0") };

    /// <summary>The root that issued the vault's certificate when it was made.</summary>
    public VaultRoot Issuer { get; init; } = VaultRoot.StandIn;

    /// <summary>Whether the device-info record is altered after it is signed (a tampered vault).</summary>
    public bool DeviceInfoAltered { get; set; }

    /// <summary>The PUK the vault was made with; none: a PUK unlock answers "PUK not set".</summary>
    public string? Puk { get; init; }

    /// <summary>A firmware whose device-info record ends after the PIN status, a layout the host can't read.</summary>
    public bool ShortDeviceInfo { get; init; }

    /// <summary>Whether the user confirms the next prompt at the device (wipe, bind).</summary>
    public bool UserConfirms { get; set; } = true;

    /// <summary>The signal strength it was last heard at (a ranging dongle's reports follow it).</summary>
    public int RssiDbm { get; private set; } = -52;

    internal event EventHandler<int>? Rssi;
    internal event EventHandler<PowerState>? Power;
    internal event EventHandler<ButtonGesture>? Gesture;
    internal event EventHandler? LinkDropped;

    public void ReportRssi(int dbm)
    {
        RssiDbm = dbm;
        Rssi?.Invoke(this, dbm);
    }
    public void ReportBattery(byte flags, byte percent) => Power?.Invoke(this, PowerState.FromBytes(flags, percent));
    public void PressButton(ButtonGesture gesture) => Gesture?.Invoke(this, gesture);
    public void DropLink() => LinkDropped?.Invoke(this, EventArgs.Empty);

    /// <summary>A power cycle: the session ends and the per-boot PIN tries come back.</summary>
    public void Reboot()
    {
        lock (_gate)
        {
            _sessionOpen = false;
            _bootTriesLeft = Math.Min(3, _totalTriesLeft);
        }
    }

    /// <summary>The secure link went down: its session goes with it.</summary>
    internal void EndSession()
    {
        lock (_gate) _sessionOpen = false;
    }

    internal byte[] Handle(byte cmd, byte[] payload)
    {
        lock (_gate)
        {
            bool open = SessionOpen();
            if (open)
                _lastActivity = _time.GetUtcNow();
            return cmd switch
            {
                Hk5CommandCode.GetDeviceInfo => DeviceInfo(),
                Hk5CommandCode.GetCertificate => _certificate ??= Issuer.Issue(SerialNumber, _signingKey),
                Hk5CommandCode.SyncTime => SyncTime(payload),
                Hk5CommandCode.SetPin => SetPin(payload),
                Hk5CommandCode.EnterPin => EnterPin(payload),
                Hk5CommandCode.ChangePin => ChangePin(payload),
                Hk5CommandCode.UnlockPuk => UnlockPuk(payload),
                Hk5CommandCode.Wipe => Wipe(),
                _ when !open => throw new ControlException(Hk5StatusCode.ErrNotAuthenticated),
                Hk5CommandCode.SetDeviceProfile => SetProfile(payload),
                Hk5CommandCode.BindServer => Bind(payload),
                Hk5CommandCode.GetTotp => Totp(Record(payload)),
                Hk5CommandCode.StorageWrite => Write(payload[0], BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1)), payload[3..]),
                Hk5CommandCode.StorageRead => Record(payload),
                Hk5CommandCode.StorageDelete => Delete(payload),
                Hk5CommandCode.StorageEnumerate => Enumerate(payload[0], BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1))),
                _ => throw new ControlException(Hk5StatusCode.ErrInvalidCommand),
            };
        }
    }

    /// <summary>A SERVER_COMMAND, read here as one storage change: <c>[op 1=write 2=delete][table][record u16 LE][data]</c>; the reply is the new change counter.</summary>
    internal byte[] HandleServerCommand(byte[] pdu)
    {
        lock (_gate)
        {
            if (!SessionOpen())
                throw new ControlException(Hk5StatusCode.ErrNotAuthenticated);
            if (pdu.Length < 4 || pdu[0] is not (1 or 2))
                throw new ControlException(Hk5StatusCode.ErrInvalidParam);
            if (pdu[0] == 1)
                Write(pdu[1], BinaryPrimitives.ReadUInt16LittleEndian(pdu.AsSpan(2)), pdu[4..]);
            else
                Delete(pdu[1..]);
            return BitConverter.GetBytes(_storageCounter);
        }
    }

    private bool SessionOpen()
    {
        if (!_sessionOpen)
            return false;
        DateTimeOffset since = _sessionTimeoutType == (byte)Hk5SessionTimeoutType.FixedWindow ? _sessionStart : _lastActivity;
        if (_time.GetUtcNow() - since > TimeSpan.FromSeconds(_sessionTimeoutSec))
            _sessionOpen = false;
        return _sessionOpen;
    }

    private byte[] DeviceInfo()
    {
        Hk5PinAuthStatus status = _pin is null ? Hk5PinAuthStatus.NotSet
            : _totalTriesLeft == 0 ? Hk5PinAuthStatus.FullLocked
            : _bootTriesLeft == 0 ? Hk5PinAuthStatus.BootLocked
            : _sessionOpen ? Hk5PinAuthStatus.SessionActive
            : Hk5PinAuthStatus.Required;
        var signed = new List<byte> { (byte)status, (byte)_bootTriesLeft, (byte)_totalTriesLeft, _pin is null ? (byte)0 : PakeProfileSupported };
        signed.AddRange(BitConverter.GetBytes(_epoch));
        signed.AddRange(BitConverter.GetBytes(_clockOffset is { } offset ? (uint)(_time.GetUtcNow() + offset).ToUnixTimeSeconds() : 0u));
        signed.AddRange([_pinMinLength, PukMinLength, PukAttemptsMax, (byte)_sessionTimeoutSec, (byte)(_sessionTimeoutSec >> 8), _sessionTimeoutType]);
        foreach (string text in new[] { SerialNumber, Firmware.Version, "HK5", string.Empty, _serverLabel })
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            signed.Add((byte)bytes.Length);
            signed.AddRange(bytes);
        }
        if (ShortDeviceInfo)
            signed.RemoveRange(1, signed.Count - 1);
        byte[] signature = _signingKey.SignData(signed.ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (DeviceInfoAltered)
            signed[2]++; // more PIN tries than the vault signed
        return [DeviceInfoSignature.SignatureSize, .. signature, .. signed];
    }

    private const byte PakeProfileSupported = 2;

    private byte[] SyncTime(byte[] payload)
    {
        _clockOffset = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadUInt32LittleEndian(payload)) - _time.GetUtcNow();
        return [];
    }

    private byte[] SetPin(byte[] payload)
    {
        if (_pin is not null)
            throw new ControlException(Hk5StatusCode.ErrInvalidState);
        byte[] pin = payload[1..(1 + payload[0])];
        int rest = 1 + payload[0];
        if (payload.Length >= rest + 6)
            ApplyProfile(payload.AsSpan(rest + 1, 5));
        if (pin.Length < _pinMinLength)
            throw new ControlException(Hk5StatusCode.ErrInvalidParam);
        _pin = pin;
        _changeRequired = payload[rest] != 0;
        (_bootTriesLeft, _totalTriesLeft) = (3, 8);
        return [];
    }

    private byte[] EnterPin(byte[] payload)
    {
        CheckPin(payload[1..(1 + payload[0])]);
        if (_changeRequired)
            throw new ControlException(Hk5StatusCode.ErrPinChangeRequired);
        OpenSession();
        return [];
    }

    private byte[] ChangePin(byte[] payload)
    {
        int split = 1 + payload[0];
        CheckPin(payload[1..split]);
        byte[] newPin = payload[(split + 1)..(split + 1 + payload[split])];
        if (newPin.Length < _pinMinLength || newPin.AsSpan().SequenceEqual(_pin))
            throw new ControlException(Hk5StatusCode.ErrInvalidParam);
        _pin = newPin;
        _changeRequired = false;
        OpenSession();
        return [];
    }

    /// <summary>Counts a wrong PIN against this boot and the total; a right one restores the tries.</summary>
    private void CheckPin(byte[] pin)
    {
        if (_pin is null)
            throw new ControlException(Hk5StatusCode.ErrInvalidState);
        if (_totalTriesLeft == 0)
            throw new ControlException(Hk5StatusCode.ErrPinBlocked);
        if (_bootTriesLeft == 0)
            throw new ControlException(Hk5StatusCode.ErrPinAuthBlocked, Tries());
        if (CryptographicOperations.FixedTimeEquals(pin, _pin))
        {
            (_bootTriesLeft, _totalTriesLeft) = (3, 8);
            return;
        }
        _bootTriesLeft--;
        _totalTriesLeft--;
        _sessionOpen = false;
        // The attempt that uses the last try is a wrong PIN like the others; the next ones meet the lock.
        throw new ControlException(Hk5StatusCode.ErrPinInvalid, Tries());
    }

    /// <summary>Lifts a full lock: the PIN is gone and must be set again. Wrong PUKs count against the profile's PUK attempts.</summary>
    private byte[] UnlockPuk(byte[] payload)
    {
        if (Puk is null)
            throw new ControlException(Hk5StatusCode.ErrPukNotSet);
        if (_pukTriesLeft == 0)
            throw new ControlException(Hk5StatusCode.ErrPukBlocked);
        if (_pin is null || _totalTriesLeft != 0)
            throw new ControlException(Hk5StatusCode.ErrInvalidState);
        if (!CryptographicOperations.FixedTimeEquals(payload[1..(1 + payload[0])], Encoding.UTF8.GetBytes(Puk)))
        {
            _pukTriesLeft--;
            throw new ControlException(Hk5StatusCode.ErrPukInvalid);
        }
        _pin = null;
        _changeRequired = false;
        (_bootTriesLeft, _totalTriesLeft, _pukTriesLeft) = (3, 8, PukAttemptsMax);
        return [];
    }

    private PinFailureInfo Tries() => new() { RemainingSession = (byte)_bootTriesLeft, RemainingTotal = (byte)_totalTriesLeft };

    private void OpenSession()
    {
        _sessionOpen = true;
        _sessionStart = _lastActivity = _time.GetUtcNow();
    }

    private byte[] SetProfile(byte[] payload)
    {
        ApplyProfile(payload);
        return [];
    }

    private void ApplyProfile(ReadOnlySpan<byte> profile)
    {
        if ((profile[0] & 1) != 0) _pinMinLength = profile[1];
        if ((profile[0] & 2) != 0) _sessionTimeoutSec = BinaryPrimitives.ReadUInt16LittleEndian(profile[2..]);
        if ((profile[0] & 4) != 0) _sessionTimeoutType = profile[4];
    }

    private byte[] Wipe()
    {
        Confirm();
        _pin = null;
        _changeRequired = _sessionOpen = false;
        (_bootTriesLeft, _totalTriesLeft) = (3, 8);
        _records.Clear();
        _storageCounter++;
        _serverLabel = string.Empty;
        _epoch++;
        return [];
    }

    /// <summary>Binds to the server the grant names; the receipt is the device's signature over the grant.</summary>
    private byte[] Bind(byte[] grant)
    {
        Confirm();
        _serverLabel = Convert.ToHexString(SHA256.HashData(grant), 0, 8);
        _epoch++;
        return _signingKey.SignData(grant, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private void Confirm()
    {
        if (!UserConfirms)
            throw new ControlException(Hk5StatusCode.ErrPinTimeout);
    }

    private byte[] Record(byte[] payload) =>
        _records.TryGetValue((payload[0], BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1))), out byte[]? value)
            ? value
            : throw new ControlException(Hk5StatusCode.ErrStorageRecordNotFound);

    private byte[] Write(byte table, ushort record, byte[] data)
    {
        if (data.Length == 0)
            throw new ControlException(Hk5StatusCode.ErrInvalidParam);
        if (data.Length > MaxRecordSize)
            throw new ControlException(Hk5StatusCode.ErrStorageValueTooBig);
        if (record == 0)
        {
            record = 1;
            while (_records.ContainsKey((table, record)))
                record = record < ushort.MaxValue ? (ushort)(record + 1) : throw new ControlException(Hk5StatusCode.ErrStorageFull);
        }
        bool created = !_records.ContainsKey((table, record));
        _records[(table, record)] = data;
        _storageCounter++;
        byte[] reply = new byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(reply, record);
        reply[2] = created ? (byte)1 : (byte)0;
        return reply;
    }

    private byte[] Delete(byte[] payload)
    {
        if (!_records.Remove((payload[0], BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1)))))
            throw new ControlException(Hk5StatusCode.ErrStorageRecordNotFound);
        _storageCounter++;
        return [];
    }

    private byte[] Enumerate(byte table, ushort start)
    {
        var reply = new List<byte>(BitConverter.GetBytes(_storageCounter));
        foreach (var ((_, record), value) in _records.Where(r => r.Key.Table == table && r.Key.Record > start).Take(EnumeratePageSize))
        {
            reply.AddRange(BitConverter.GetBytes(record));
            reply.AddRange(BitConverter.GetBytes((ushort)value.Length));
            reply.AddRange(value);
        }
        return [.. reply];
    }

    /// <summary>RFC 6238 over the record's secret (<c>"OTP"[flags][len][secret]</c>), 30-second steps, on the device's clock.</summary>
    private byte[] Totp(byte[] record)
    {
        var flags = new OtpFlags(record[3]);
        byte[] secret = record[5..(5 + record[4])];
        long step = (_time.GetUtcNow() + (_clockOffset ?? TimeSpan.Zero)).ToUnixTimeSeconds() / 30;
        byte[] counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        byte[] hash = flags.HashAlgorithm switch
        {
            HashAlgoritmCode.Sha256 => HMACSHA256.HashData(secret, counter),
            HashAlgoritmCode.Sha512 => HMACSHA512.HashData(secret, counter),
            _ => HMACSHA1.HashData(secret, counter),
        };
        int offset = hash[^1] & 0x0F;
        int binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
        int digits = flags.IsEightDigits ? 8 : 6;
        return Encoding.ASCII.GetBytes((binary % (int)Math.Pow(10, digits)).ToString().PadLeft(digits, '0'));
    }
}
