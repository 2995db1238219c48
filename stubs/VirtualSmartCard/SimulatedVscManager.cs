// Stand-in for Windows' TPM virtual smart card manager (on Windows: 002's Valvavan.VscManagement.VscManager
// over the tpmvscmgr COM server and the cards' Plug and Play readers). Cards live as long as this object:
// each takes the lowest free reader number (ROOT\SMARTCARDREADER\000n, "Microsoft Virtual Smart Card n"),
// up to Windows' ten; a bad admin key or PIN, or an unknown card, fails as the COM server's errors do.
using System.Runtime.InteropServices;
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
    readonly List<Card> _cards = new();

    public IEnumerable<VscInfo> GetVscList()
    {
        lock (_sync)
            return _cards.Select(c => new VscInfo(InstanceId(c.Number), "Microsoft Virtual Smart Card " + c.Number)).ToList();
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
            return Task.FromResult(new CreateSmartcardOutput { VscInstanceId = InstanceId(number), VscName = vscName });
        }
    }

    public Task DeleteSmartcard(string vscInstanceId)
    {
        lock (_sync)
        {
            if (_cards.RemoveAll(c => InstanceId(c.Number) == vscInstanceId) == 0)
                throw new COMException("No such virtual smart card", E_NOTFOUND);
        }
        return Task.CompletedTask;
    }


    static string InstanceId(int number) => $@"ROOT\SMARTCARDREADER\{number:D4}";
}
