// Stand-in for the ranging dongle on its serial port (IDongleSerialPort): it reads the command lines the
// host writes and answers them from its own state - firmware identity, a bond pool of fixed size, the
// armed vault and its link, scanning - with the replies and the +ADV/+PAIR/+CONN/+DISC/+FAIL lines the
// real firmware sends; while it scans it reports each vault it hears again at an interval, and while it
// is linked to its armed vault it ranges it (+DIST, nan when too faint). The vaults it can hear are the
// SimulatedVaults it was given, at the signal strength each reports now; below its link floor a vault is
// out of reach: its link is lost, and an armed one is linked again once it is back. Unplugged, it forgets
// all (SimulatedDongleUsb).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;

namespace HwVaultSim;

public sealed class SimulatedDongle(string serial, int bondCapacity, params SimulatedVault[] inRange) : IDongleSerialPort
{
    /// <summary>How often a scan reports what it hears and the link reports its ranging.</summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(500);
    private const int RangingFloorDbm = -85, LinkFloorDbm = -95;

    private readonly object _gate = new();
    private readonly List<ulong> _bonds = [];
    private BlockingCollection<byte[]> _output = new();
    private Timer? _reports;
    private ulong? _armed, _peer;
    private bool _scanning, _open;

    public bool IsOpen => _open;

    /// <summary>The port opened, also again after it was closed (the dongle plugged in again).</summary>
    public void Open()
    {
        lock (_gate)
        {
            if (_output.IsAddingCompleted)
                _output = new();
            _open = true;
            _reports ??= new Timer(_ => Report(), null, ReportInterval, ReportInterval);
        }
    }

    /// <summary>Unplugged: bonds, arm, link and scan are gone, as with a dongle new from its box.</summary>
    internal void PowerOff()
    {
        lock (_gate)
        {
            _bonds.Clear();
            _armed = _peer = null;
            _scanning = false;
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        if (!_output.TryTake(out byte[]? chunk, 100))
            return 0;
        // Replies are short; a longer one than the buffer would be cut.
        int n = Math.Min(chunk.Length, count);
        Array.Copy(chunk, 0, buffer, offset, n);
        return n;
    }

    public void Write(string text)
    {
        lock (_gate)
            foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                Answer(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _open = false;
            _reports?.Dispose();
            _reports = null;
            _output.CompleteAdding();
        }
    }

    /// <summary>
    /// What the radio hears since the last report: the scan's advertisements, the armed vault back in reach
    /// (linked again), the linked vault's distance, or its link lost once it is out of reach.
    /// </summary>
    private void Report()
    {
        SimulatedVault? lost = null;
        lock (_gate)
        {
            if (_output.IsAddingCompleted)
                return;
            if (_scanning)
                Advertise();
            Link();
            if (Heard(_peer) is { } vault)
            {
                // Metres on the log-distance path-loss curve of a vault heard at -48 dBm from 1 m; one heard
                // below the ranging floor is too faint for an estimate the firmware stands behind (nan).
                string metres = vault.RssiDbm < RangingFloorDbm ? "nan"
                    : Math.Pow(10, (-48.0 - vault.RssiDbm) / 28.0).ToString("F2", CultureInfo.InvariantCulture);
                Send($"+DIST {metres} {metres} {metres} {metres} {vault.RssiDbm} {vault.RssiDbm}");
            }
            else if (_peer is { } peer)
            {
                lost = inRange.First(v => v.BluetoothAddress == peer);
                _peer = null;
                Send("+DISC timeout");
            }
        }
        // The vault's relay link runs over this one.
        lost?.DropLink();
    }

    /// <summary>The vault at this address, when it is in reach (heard at the link floor or above).</summary>
    private SimulatedVault? Heard(ulong? address) =>
        inRange.FirstOrDefault(v => v.BluetoothAddress == address && v.RssiDbm >= LinkFloorDbm);

    private void Advertise()
    {
        foreach (SimulatedVault vault in inRange.Where(v => v.RssiDbm >= LinkFloorDbm))
            Send($"+ADV addr={vault.BluetoothAddress:X12} type=random rssi={vault.RssiDbm} name={vault.Name}");
    }

    private void Answer(string[] words)
    {
        string arg = words.Length > 1 ? words[1] : string.Empty;
        ulong? address = arg.Length == 12 && ulong.TryParse(arg, System.Globalization.NumberStyles.AllowHexSpecifier, null, out ulong a) ? a : null;
        switch (words[0])
        {
            case "version":
                Send($"OK variant=dongle version=2.1.0 serial={serial} model=RD1");
                break;
            case "status":
                Send($"OK connected={YesNo(_peer is not null)}{Address(" peer=", _peer)} relay={YesNo(_peer is not null)} relaymax=244{Address(" auto=", _armed)} scanning={YesNo(_scanning)} ranging={YesNo(_peer is not null)}");
                break;
            case "scan":
                _scanning = arg == "on";
                Send("OK");
                if (_scanning)
                    Advertise();
                break;
            case "bonds":
                Send($"OK capacity={bondCapacity} bonds={string.Join(',', _bonds.Select(b => b.ToString("X12")))}");
                break;
            case "pair" when address is { } key:
                Pair(key);
                break;
            case "unpair" when arg == "all":
                _bonds.Clear();
                Disarm();
                Send("OK");
                break;
            case "unpair" when address is { } key && _bonds.Remove(key):
                if (_armed == key)
                    Disarm();
                Send("OK");
                break;
            case "arm" when address is { } key && _bonds.Contains(key):
                _armed = key;
                Send("OK");
                Link();
                break;
            case "disarm":
                Send("OK");
                Disarm();
                break;
            case "resume":
                Send("OK");
                Link();
                break;
            case "disconnect" when _peer is not null:
                Send("OK");
                _peer = null;
                Send("+DISC host");
                break;
            case "unpair" or "arm":
                Send("+FAIL not-bonded");
                break;
            case "disconnect":
                Send("+FAIL not-connected");
                break;
            default:
                Send("+FAIL unknown-command");
                break;
        }
    }

    /// <summary>A pairing runs to its end at once: the vault's owner confirms it or not.</summary>
    private void Pair(ulong key)
    {
        SimulatedVault? vault = Heard(key);
        if (_bonds.Count >= bondCapacity && !_bonds.Contains(key))
        {
            Send("+FAIL bonds-full 28");
            return;
        }
        if (vault is null)
        {
            Send("+FAIL not-found");
            return;
        }
        Send("OK");
        Send($"+PAIR pending {key:X12}");
        if (!vault.UserConfirms)
        {
            Send($"+PAIR fail {key:X12} timeout");
            return;
        }
        if (!_bonds.Contains(key))
            _bonds.Add(key);
        Send($"+PAIR ok {key:X12}");
    }

    /// <summary>Connects to the armed vault when it is in reach.</summary>
    private void Link()
    {
        if (_armed is { } armed && _peer is null && Heard(armed) is not null)
        {
            _peer = armed;
            Send($"+CONN {armed:X12}");
        }
    }

    private void Disarm()
    {
        _armed = null;
        if (_peer is null)
            return;
        _peer = null;
        Send("+DISC disarmed");
    }

    private static string YesNo(bool value) => value ? "yes" : "no";

    private static string Address(string key, ulong? value) => value is { } v ? key + v.ToString("X12") : string.Empty;

    private void Send(string line) => _output.Add(Encoding.ASCII.GetBytes(line + "\n"));
}
