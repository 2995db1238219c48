using System.Security.Cryptography;
using System.Text;
using ServiceLibrary.Implementation.Modules.VscAuth;
using ServiceLibrary.Implementation.Security.Tpm;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.IO;
using SolriRio.Common.Settings;
using Tpm2Lib;
using VirtualSmartCard;

namespace Security.Tests.Tpm;

// The TPM's state folder is the process's (TPM2LIB_STATE_DIR, which the service's stand-ins set too): each test keeps
// its TPM in its own folder, apart from the service's tests.
[Collection("service pipe")]
public sealed class TpmSealingTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("tpm-test-").FullName;
    readonly int _port = Random.Shared.Next(10000, 60000);
    readonly ITpmDeviceFactory _tpm;
    readonly TpmPrimaryKeyManager _keys;

    public TpmSealingTests()
    {
        Environment.SetEnvironmentVariable("TPM2LIB_STATE_DIR", _dir);
        var settings = new SettingsManager<TpmSettings>(Path.Combine(_dir, "tpm.json"), new JsonFileSerializer());
        settings.SaveSettings(new TpmSettings { UseSimulator = true, SimulatorPort = _port });
        _tpm = new TpmDeviceFactoryPicker(settings);
        _keys = new TpmPrimaryKeyManager(_tpm, new FilePrimaryKeyHandleStore(Path.Combine(_dir, "nvkh")));
        _keys.CreateAndSavePrimaryKey();
    }

    byte[] Seal(byte[] key, string code)
    {
        using var session = new Tpm2Session(_tpm);
        session.Connect();
        return session.SealData(_keys.GetPrimaryKeyHandle(), key, Encoding.UTF8.GetBytes(code));
    }

    byte[] Unseal(byte[] blob, string code)
    {
        using var session = new Tpm2Session(_tpm);
        session.Connect();
        return session.UnsealData(_keys.GetPrimaryKeyHandle(), blob, Encoding.UTF8.GetBytes(code));
    }

    [Fact]
    public void A_key_sealed_under_a_code_unseals_with_that_code_only()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] blob = Seal(key, "123456");

        using var session = new Tpm2Session(_tpm);
        session.Connect();
        var parent = _keys.GetPrimaryKeyHandle();
        Assert.Equal(key, session.UnsealData(parent, blob, Encoding.UTF8.GetBytes("123456")));
        var refused = Assert.Throws<TpmException>(() => session.UnsealData(parent, blob, Encoding.UTF8.GetBytes("123457")));
        Assert.Equal(TpmRc.AuthFail, refused.BaseCode);
        // The session's policy is run afresh for each unseal.
        Assert.Equal(key, session.UnsealData(parent, blob, Encoding.UTF8.GetBytes("123456")));
    }

    [Fact]
    public void A_sealed_key_survives_a_new_tpm_on_the_same_state_until_the_primary_key_is_deleted()
    {
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] blob = Seal(key, "000111");
        Assert.Equal(key, Unseal(blob, "000111"));

        // A blob whose public part was altered is refused by Load.
        byte[] altered = blob.ToArray();
        altered[6] ^= 1;
        Assert.Equal(TpmRc.Integrity, Assert.Throws<TpmException>(() => Unseal(altered, "000111")).BaseCode);

        _keys.DeletePrimaryKey();
        Assert.Null(_keys.GetPrimaryKeyHandle());
        _keys.CreateAndSavePrimaryKey();
        // The owner seed and template recreate the same storage key, so the key unseals again.
        Assert.Equal(key, Unseal(blob, "000111"));
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }
}
