/*
 * Runs the service host with a virtual smart card and a pairing made on disk beforehand. PairAsync
 * creates the card in the data folder and saves the pairing settings and TPM settings there.
 * StartAsync then builds a host on that folder. It connects a credential-provider client, waits
 * until the host sees it, and connects "phone-1". Tests write BLE commands for the phone, read the
 * service's answer through AnswerAsync, and watch the captured VscAuthModule log for a logon.
 * Restarting on the same folder keeps the pairing and the stored offline codes.
 */
using BlePhone;
using CredentialProvider;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.VscAuth;
using ServiceLibrary.Implementation.Security;
using ServiceLibrary.Implementation.Settings;
using Security.Tests.VscAuth;
using SolriRio.Common.IO;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;
using Valvavan.BLE.Common;
using VirtualSmartCard;

namespace Security.Tests.Service;

/// <summary>A phone paired for passwordless logon with a virtual smart card made before the service starts.</summary>
[Collection("service pipe")]
public sealed class VscLogonServiceTests : IDisposable
{
    /// <summary>
    /// This PIN is the one the card is created with; the unlock test checks that a different PIN is
    /// refused.
    /// </summary>
    const string Pin = "card-pin-1234";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder, deleted
    /// in Dispose.
    /// </summary>
    readonly string _data = Directory.CreateTempSubdirectory("vsc-service-").FullName;
    /// <summary>
    /// A random port for the TPM simulator, saved in TpmSettings, so runs are less likely to clash
    /// on a fixed port.
    /// </summary>
    readonly int _port = Random.Shared.Next(10000, 60000);
    /// <summary>
    /// Registered as the VscAuthModule logger in StartAsync, this log signals LoggedOn when the
    /// module reports a logon.
    /// </summary>
    readonly OfflineLogonTests.LogonLog _log = new();

    sealed record Service(IHost Host, CredentialProviderClient LogonScreen, PhoneBleManager Phones) : IAsyncDisposable
    {
        /// <summary>The service's answer to the phone's command.</summary>
        public async Task<BleIncomingMessage> AnswerAsync(byte command)
        {
            BleIncomingMessage? answer = null;
            // Polls the phone's notifications for the first one with this command code;
            // notifications with other codes are taken and dropped.
            Assert.True(await Wait.Until(() => (answer = Phones.TakeNotifications("phone-1").FirstOrDefault(m => m.CommandCode == command)) is not null));
            return answer!;
        }

        /// <summary>
        /// The logon-screen client is closed before the host stops, and the host is disposed last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await LogonScreen.DisposeAsync();
            await Host.StopAsync();
            Host.Dispose();
        }
    }

    async Task<Service> StartAsync()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, _data);
        // Replaces the module's logger, so the test can see the logon through _log.
        builder.Services.AddSingleton<ILogger<VscAuthModule>>(_log);
        // The session is locked before the host starts, so the service begins at the logon screen.
        workstation.Lock(workstation.Logon("ann", "corp", UnlockAccountType.Domain));
        var host = builder.Build();
        await host.StartAsync();
        // The client gets no passwords; it is given the data folder.
        var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string>(), _data);
        await logonScreen.ConnectAsync();
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<ICredentialProviderConnectionMonitor>().IsCredentialProviderConnected));
        var phones = host.Services.GetRequiredService<PhoneBleManager>();
        phones.Connect("phone-1");
        return new Service(host, logonScreen, phones);
    }

    async Task PairAsync()
    {
        var card = await new SimulatedVscManager(_data).CreateSmartcard("u2.{hdz}.Pixel.{hdz}.ann", new byte[24], System.Text.Encoding.UTF8.GetBytes(Pin));
        var serializer = new JsonFileSerializer();
        // The settings files are written before any host starts, so the service reads them at
        // startup.
        new SettingsManager<PasswordlessAuthSettings>(Path.Combine(_data, "PasswordlessAuthSettings.json"), serializer).SaveSettings(new PasswordlessAuthSettings
        {
            PasswordlessAuthPairSettings = [new PasswordlessAuthPairSettings
            {
                // OfflineId 'C' is the same letter as the "C" that opens each offline code built
                // in the first test.
                Id = "pair-2", VscName = card.VscName, VscInstanceId = card.VscInstanceId, MobileDeviceName = "Pixel",
                MobileDeviceId = "phone-1", UserName = "ann", DomainName = "corp", CspName = "csp", OfflineId = 'C',
            }],
        });
        new SettingsManager<TpmSettings>(Path.Combine(_data, "TpmSettings.json"), serializer).SaveSettings(new TpmSettings { UseSimulator = true, SimulatorPort = _port });
    }

    [Fact]
    public async Task A_phones_offline_codes_log_on_at_the_logon_screen_also_after_the_service_restarts()
    {
        await PairAsync();
        byte[] secret = Hotp.GenerateSecret();
        using var hotp = new Hotp(secret, 6);
        // Builds an offline code from "C", then the code for the counter, then the value
        // HideCounter makes from that code and counter.
        string Code(uint counter) => "C" + hotp.GenerateCode(counter) + new HotpCounterConverter().HideCounter(hotp.GenerateCode(counter), counter);

        await using (var service = await StartAsync())
        {
            // BLE command 3: the phone's offline codes, sealed for the card's PIN.
            service.Phones.WriteCommand("phone-1", 3, true, "req-1", "phone-1", "C", Convert.ToBase64String(secret), "6", "5", Pin, "ann", "corp");
            // An empty payload in the answer to command 3 means the codes were accepted.
            Assert.Empty((await service.AnswerAsync(3)).Payload);
            await service.LogonScreen.SendAsync(CredentialProviderClient.OfflineCode, Code(1));
            // The test waits up to 30000 for the VscAuthModule log to report the logon.
            Assert.True(await _log.LoggedOn.WaitAsync(30000));
        }

        // The second host uses the same data folder, so the codes stored during the first run are
        // still there.
        await using (var service = await StartAsync())
        {
            // Counter 3 is used after counter 1; counter 2 is never sent.
            await service.LogonScreen.SendAsync(CredentialProviderClient.OfflineCode, Code(3));
            Assert.True(await _log.LoggedOn.WaitAsync(30000));
        }
    }

    [Fact]
    public async Task A_phones_smart_card_unlock_is_accepted_with_the_cards_pin_and_refused_with_another()
    {
        await PairAsync();
        await using var service = await StartAsync();

        // BLE command 2: name, domain, PIN, phone id.
        service.Phones.WriteCommand("phone-1", 2, true, "ann", "corp", Pin, "phone-1");
        // An empty payload means the unlock with the card's PIN succeeded.
        Assert.Empty((await service.AnswerAsync(2)).Payload);
        service.Phones.WriteCommand("phone-1", 2, true, "ann", "corp", "other-pin-5678", "phone-1");
        // A wrong PIN answers with a 4-byte error code whose value is 1.
        Assert.Equal(1u, BitConverter.ToUInt32((await service.AnswerAsync(2)).Payload));   // BleCommandErrorCodes.PCUnlockFailure
    }

    public void Dispose()
    {
        // Deletes the test's data folder and everything in it.
        Directory.Delete(_data, true);
    }
}
