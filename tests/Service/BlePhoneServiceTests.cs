/*
 * Runs the whole service host from SolriRio.Service.Program.CreateBuilder, with StandIns.Add
 * supplying the workstation and a temp data folder, and drives it through PhoneBleManager as
 * phones over Bluetooth. A phone's unlock command reaches a CredentialProviderClient on the
 * service's logon-screen pipe, and the phone's notifications carry the result. Later
 * signal-strength reports decide whether the session is locked, which a desktop PubSubPipeClient
 * on the service pipe watches through SignalLevelChangedMessage and LockWorkstationMessage. The
 * tests share fixed pipe names, so they sit in one xUnit collection and do not run in parallel
 * with each other.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BlePhone;
using CredentialProvider;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.IO;
using SolriRio.Common.PubSubMessages.BLE;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class BlePhoneServiceTests
{
    [Fact]
    public async Task A_phone_unlocks_the_workstation_over_bluetooth_through_the_logon_screen()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        // Ann is logged on and locked before the host starts, so the service sees a locked session
        // to unlock.
        workstation.Lock(workstation.Logon("ann", "corp", UnlockAccountType.Domain));
        using var host = builder.Build();
        await host.StartAsync();

        await using var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string> { ["ann"] = "secret" });
        await logonScreen.ConnectAsync();
        var connection = host.Services.GetRequiredService<ICredentialProviderConnectionMonitor>();
        // The phone writes only after the logon screen is connected. Until polls this every 50 ms
        // for up to 30 s.
        await Until(() => connection.IsCredentialProviderConnected);

        var phones = host.Services.GetRequiredService<PhoneBleManager>();
        phones.Connect("phone-1");
        // Command code 1 carries user ann and her password; the logon screen below must receive
        // the same user and password.
        phones.WriteCommand("phone-1", 1, true, "Pixel", "ann", "secret");
        Assert.Equal(new[] { "ann", "secret", "" }, logonScreen.Next(CredentialProviderClient.Logon).Fields);

        // The phone is told the unlock worked: its own command code back, with no error code.
        var answer = await Until(() => phones.TakeNotifications("phone-1").FirstOrDefault(m => m.CommandCode == 1));
        Assert.Empty(answer.Payload);

        // The logon screen's dictionary pairs ann only with secret, so this password is refused
        // and the reply carries an error code.
        phones.WriteCommand("phone-1", 1, true, "Pixel", "ann", "wrong");
        var refused = await Until(() => phones.TakeNotifications("phone-1").FirstOrDefault(m => m.CommandCode == 1));
        Assert.Equal(1u, BitConverter.ToUInt32(refused.Payload));   // BleCommandErrorCodes.PCUnlockFailure
        await host.StopAsync();
    }

    [Fact]
    public async Task A_phone_that_keeps_reporting_its_signal_near_keeps_the_workstation_unlocked_past_the_silence_time()
    {
        await using var run = await UnlockedByPhoneAsync();
        await Task.Delay(TimeSpan.FromSeconds(13));   // the silence time is 10 s
        // No lock after the 10 s silence time, because the phone kept reporting its signal.
        Assert.Empty(run.Locks);
        Assert.Contains(run.Signals, m => m.Rssi == -50);
    }

    [Fact]
    public async Task A_phone_that_moves_away_locks_the_workstation_after_the_lock_delay()
    {
        await using var run = await UnlockedByPhoneAsync();
        // The -50 report is awaited first, so the move to -90 is seen as a change.
        Assert.True(await Wait.Until(() => run.Signals.Any(m => m.Rssi == -50)));
        run.Phones.SetRssi("phone-1", -90);

        // Locked for the distance (31.6 m beyond 10 m for 1 s), well before the 10 s of silence.
        Assert.True(await Wait.Until(() => !run.Locks.IsEmpty, 6000));
        var far = run.Signals.First(m => m.Rssi == -90);
        // The report gives a lock distance of 10, and a distance beyond 30 m for -90 dBm.
        Assert.Equal(10, far.LockDistance);
        Assert.True(far.Distance > 30);
    }

    private sealed record Run(IHost Host, CredentialProviderClient LogonScreen, PubSubPipeClient Desktop, PhoneBleManager Phones,
        ConcurrentQueue<SignalLevelChangedMessage> Signals, ConcurrentQueue<LockWorkstationMessage> Locks) : IAsyncDisposable
    {
        /// <summary>
        /// The desktop client and logon screen are closed first, then the host is stopped and
        /// disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Desktop.Dispose();
            await LogonScreen.DisposeAsync();
            await Host.StopAsync();
            Host.Dispose();
        }
    }

    /// <summary>The service with a lock delay of 1 s and the shortest silence time (10 s); phone-1, reporting -50 dBm, has unlocked ann's session.</summary>
    private static async Task<Run> UnlockedByPhoneAsync()
    {
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        // Written to ServiceSettings.json in the data folder before the host is built, with a lock
        // delay of 1 and a silence time of 10 s.
        new SettingsManager<ServiceSettings>(Path.Combine(data, "ServiceSettings.json"), new JsonFileSerializer())
            .SaveSettings(new ServiceSettings { LockDelay = 1, RssiSilenceLockSeconds = 10 });
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, data);
        uint ann = workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        workstation.Lock(ann);
        var host = builder.Build();
        await host.StartAsync();

        // The desktop end of SolriRioServicePipe. Local handlers are added before each message
        // type is subscribed on the server.
        var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        var run = new Run(host, new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string> { ["ann"] = "secret" }),
            desktop, host.Services.GetRequiredService<PhoneBleManager>(), new(), new());
        desktop.MetaPubSub.Subscribe<SignalLevelChangedMessage>(m => { run.Signals.Enqueue(m); return Task.CompletedTask; });
        desktop.MetaPubSub.Subscribe<LockWorkstationMessage>(m => { run.Locks.Enqueue(m); return Task.CompletedTask; });
        await desktop.TrySubscribeOnServer<SignalLevelChangedMessage>();
        await desktop.TrySubscribeOnServer<LockWorkstationMessage>();
        // The logon screen connects only after the desktop subscriptions are in place, so no
        // signal or lock message from the unlock is missed.
        await run.LogonScreen.ConnectAsync();
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<ICredentialProviderConnectionMonitor>().IsCredentialProviderConnected));

        run.Phones.Connect("phone-1");
        run.Phones.SetRssi("phone-1", -50);
        run.Phones.WriteCommand("phone-1", 1, true, "Pixel", "ann", "secret");
        // An empty payload on command code 1 is the phone's sign that the unlock worked.
        Assert.Empty((await Until(() => run.Phones.TakeNotifications("phone-1").FirstOrDefault(m => m.CommandCode == 1))).Payload);
        workstation.Unlock(ann);   // as Windows does once the logon screen has logged on
        return run;
    }

    /// <summary>
    /// Polls every 50 ms for up to 30 s, then throws TimeoutException. A result counts when it is
    /// neither null nor false: for a bool probe, false keeps polling and true returns; for a
    /// reference probe, null keeps polling and the object is returned.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> probe)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            if (probe() is { } value && value is not false) return value;
            if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
            await Task.Delay(50);
        }
    }
}
