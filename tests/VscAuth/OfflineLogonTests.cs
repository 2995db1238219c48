/*
 * Integration test that wires a VscAuthModule to a simulated workstation, a simulated virtual
 * smart card, the TPM simulator, a pub/sub bus and a credential provider proxy on a per-test pipe,
 * then plays the lock screen through a pipe client. The phone's HOTP secret reaches the module as
 * a bus message, and the test waits for its reply before sending any code. Each offline code then
 * goes down the pipe, and the test checks the certificate logon or error that comes back. The
 * LogonLog logger lets the test wait until the module has finished handling a code.
 */
using CredentialProvider;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.VscAuth;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using ServiceLibrary.Implementation.ScreenActivation;
using ServiceLibrary.Implementation.Security;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.IO;
using SolriRio.Common.Modules.ServiceProperties;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;
using VirtualSmartCard;
using Workstation;

namespace Security.Tests.VscAuth;

// Its TPM is kept in its own folder (TPM2LIB_STATE_DIR, the process's), apart from the service's tests.
[Collection("service pipe")]
public sealed class OfflineLogonTests : IDisposable
{
    /// <summary>
    /// Message kinds passed to logonScreen.Next: the certificate logon request, whose fields carry
    /// user, domain and PIN, and the error reply.
    /// </summary>
    const int CertLogon = 17, Error = 2;
    /// <summary>
    /// Holds card state, settings files, TPM state, handle store and offline data; Dispose removes
    /// it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("vsc-test-").FullName;
    /// <summary>
    /// Port for the TPM simulator, chosen per test instance.
    /// </summary>
    readonly int _port = Random.Shared.Next(10000, 60000);
    readonly LogonLog _log = new();

    /// <summary>Counts the module's successful offline logons, the end of its handling of a code.</summary>
    internal sealed class LogonLog : ILogger<VscAuthModule>
    {
        /// <summary>
        /// Starts at zero and gains one count per successful logon, so each wait consumes exactly
        /// one logon.
        /// </summary>
        public SemaphoreSlim LoggedOn { get; } = new(0);
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only an exact match of the formatted text counts; every other log line is ignored.
            if (formatter(state, exception) == "Logon successful")
                LoggedOn.Release();
        }
    }

    [Fact]
    public async Task Offline_codes_sealed_from_the_phone_log_on_once_each_at_the_lock_screen()
    {
        var bus = new MetaPubSub();
        var serializer = new JsonFileSerializer();
        var workstation = new SimulatedWorkstation();
        workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        var cards = new SimulatedVscManager(_dir);
        var card = await cards.CreateSmartcard("u1.{hdz}.phone.{hdz}.ann", new byte[24], "card-pin-1234"u8.ToArray());
        var pla = new SettingsManager<PasswordlessAuthSettings>(Path.Combine(_dir, "pla.json"), serializer);
        pla.SaveSettings(new PasswordlessAuthSettings
        {
            PasswordlessAuthPairSettings = [new PasswordlessAuthPairSettings
            {
                Id = "pair-1", VscName = card.VscName, VscInstanceId = card.VscInstanceId, MobileDeviceName = "Ann's phone",
                MobileDeviceId = "phone-1", UserName = "ann", DomainName = "corp", CspName = "csp", OfflineId = 'B',
            }],
        });
        // Set before the module is built so its TPM state lands in this test's folder.
        Environment.SetEnvironmentVariable("TPM2LIB_STATE_DIR", _dir);
        var tpm = new SettingsManager<TpmSettings>(Path.Combine(_dir, "tpm.json"), serializer);
        tpm.SaveSettings(new TpmSettings { UseSimulator = true, SimulatorPort = _port });
        // Unique name so the client below pairs with this proxy only.
        string pipe = "test-vsc-" + Guid.NewGuid().ToString("N");
        // The factory ignores its argument and always serves on this pipe.
        var proxy = new CredentialProviderProxy(bus, NullLogger<CredentialProviderProxy>.Instance, _ => new FramedPipeServer(pipe));
        proxy.Start();
        var lifter = new MobileLogonCurtainLifter(new MetaPubSubScreenActivator(bus, NullLogger<MetaPubSubScreenActivator>.Instance),
            workstation, NullLogger<MobileLogonCurtainLifter>.Instance);
        string offline = Path.Combine(_dir, "offline");
        // The instance is not kept: the test reaches it only through the bus and the pipe.
        _ = new VscAuthModule(cards, workstation, proxy, lifter, pla, tpm, new FilePrimaryKeyHandleStore(Path.Combine(_dir, "nvkh")),
            new ServicePropertiesDTO(), new VscAuthModuleConfiguration { OfflineDataStoragePath = offline }, proxy, serializer, bus, _log);
        await using var logonScreen = new CredentialProviderClient(pipe, new Dictionary<string, string>());
        await logonScreen.ConnectAsync();

        // The phone sends its HOTP secret; the module seals one key per code in the TPM.
        var saved = new TaskCompletionSource<bool>();
        // TrySetResult keeps a second reply from throwing.
        bus.Subscribe<UpdateOfflineAuthDataMessageReply>(r => { saved.TrySetResult(r.Success); return Task.CompletedTask; });
        byte[] secret = Hotp.GenerateSecret();
        // The 'B' matches the pair's OfflineId and the 6 matches the code length Hotp uses below.
        await bus.Publish(new UpdateOfflineAuthDataMessage("sender", "req-1", "phone-1", 'B', secret, 6, 5, "card-pin-1234", "ann", "corp"));
        Assert.True(await saved.Task.WaitAsync(TimeSpan.FromSeconds(30)));

        using var hotp = new Hotp(secret, 6);
        // For example Code(2) is "B", then the six-digit HOTP for counter 2, then the
        // hidden-counter suffix for that counter.
        string Code(uint counter) => "B" + hotp.GenerateCode(counter) + new HotpCounterConverter().HideCounter(hotp.GenerateCode(counter), counter);

        // The code typed at the lock screen unseals the card's logon data and logs on with the card.
        await logonScreen.SendAsync(CredentialProviderClient.OfflineCode, Code(2));
        // Blocks up to 30 seconds for the next certificate logon message.
        var logon = logonScreen.Next(CertLogon, 30000);
        Assert.Equal(new[] { "ann", "corp", "card-pin-1234", card.VscName, "Microsoft Virtual Smart Card 0", "csp" }, logon.Fields[..6]);
        // Reports success back, which leads the module to log the message LogonLog counts.
        await logonScreen.SendAsync(CredentialProviderClient.LogonResult, "1");
        // Waiting here keeps the next codes from overlapping the first logon.
        Assert.True(await _log.LoggedOn.WaitAsync(30000));

        // A used code, an earlier one, and a wrong one are refused on the logon screen; a later one still works.
        foreach (string refused in new[] { Code(2), Code(1), "B999999" + new HotpCounterConverter().HideCounter("999999", 3) })
        {
            await logonScreen.SendAsync(CredentialProviderClient.OfflineCode, refused);
            // Only the kind is checked; the error's fields are not asserted.
            logonScreen.Next(Error, 30000);
        }
        // Counter 4 still works after the refusals, although counter 3 was never used.
        await logonScreen.SendAsync(CredentialProviderClient.OfflineCode, Code(4));
        Assert.Equal("ann", logonScreen.Next(CertLogon, 30000).Fields[0]);
        await logonScreen.SendAsync(CredentialProviderClient.LogonResult, "1");
        Assert.True(await _log.LoggedOn.WaitAsync(30000));
        proxy.Stop();
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }
}
