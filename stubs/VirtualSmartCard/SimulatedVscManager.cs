// Stand-in for Windows' TPM virtual smart card manager (on Windows: 002's Valvavan.VscManagement.VscManager
// over the tpmvscmgr COM server and the cards' Plug and Play readers). As Windows keeps TPM cards across
// restarts, the cards are kept in a file in the service's data folder (reader number, name, admin key, PIN):
// each takes the lowest free reader number (ROOT\SMARTCARDREADER\000n, "Microsoft Virtual Smart Card n"),
// up to Windows' ten; a bad admin key or PIN, or an unknown card, fails as the COM server's errors do.
// The logon screen's stand-in reads them to check a certificate logon's PIN.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Valvavan.VscManagement;

namespace VirtualSmartCard;

public sealed class SimulatedVscManager : IVscManager
{
    const int MaxCards = 10;
    const int E_INVALIDARG = unchecked((int)0x80070057);
    const int E_NOTFOUND = unchecked((int)0x80070490);
    const int E_TOO_MANY = unchecked((int)0x800704D6);

    sealed record Card(int Number, string Name, byte[] AdminKey, byte[] Pin);

    readonly object _sync = new();
    readonly string _path;
    readonly List<Card> _cards;

    /// <summary>The cards kept in the data folder's file.</summary>
    public SimulatedVscManager(string dataFolder)
    {
        _path = Path.Combine(dataFolder, "virtual-smart-cards.json");
        _cards = File.Exists(_path) ? JsonSerializer.Deserialize<List<Card>>(File.ReadAllBytes(_path))! : new();
    }

    public IEnumerable<VscInfo> GetVscList()
    {
        lock (_sync)
            return _cards.Select(c => new VscInfo(InstanceId(c.Number), ReaderName(c.Number))).ToList();
    }

    /// <summary>Whether the PIN opens the named card in the reader, as a certificate logon's PIN is checked.</summary>
    public bool IsPin(string vscName, string readerName, string pin)
    {
        lock (_sync)
            return _cards.Any(c => c.Name == vscName && ReaderName(c.Number) == readerName && c.Pin.SequenceEqual(Encoding.UTF8.GetBytes(pin)));
    }

    public Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin)
    {
        // The default admin algorithm is 3DES (24-byte key); a PIN has 8 to 127 bytes.
        if (string.IsNullOrEmpty(vscName) || adminKey.Length != 24 || pin.Length is < 8 or > 127)
            throw new COMException("Invalid argument", E_INVALIDARG);
        lock (_sync)
        {
            if (_cards.Count == MaxCards)
                throw new COMException("No more virtual smart cards can be created", E_TOO_MANY);
            int number = Enumerable.Range(0, MaxCards).First(n => _cards.All(c => c.Number != n));
            _cards.Add(new Card(number, vscName, adminKey.ToArray(), pin.ToArray()));
            Save();
            return Task.FromResult(new CreateSmartcardOutput { VscInstanceId = InstanceId(number), VscName = vscName });
        }
    }

    public Task DeleteSmartcard(string vscInstanceId)
    {
        lock (_sync)
        {
            if (_cards.RemoveAll(c => InstanceId(c.Number) == vscInstanceId) == 0)
                throw new COMException("No such virtual smart card", E_NOTFOUND);
            Save();
        }
        return Task.CompletedTask;
    }

    void Save() => File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(_cards));

    static string InstanceId(int number) => $@"ROOT\SMARTCARDREADER\{number:D4}";

    static string ReaderName(int number) => "Microsoft Virtual Smart Card " + number;
}
