using System.Collections.Concurrent;
using CredentialProvider;
using HwVaultSim;
using ManagementServer;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.HwVault;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;
using ServiceLibrary.Implementation.Modules.HwVault.Distance;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.Service;

/// <summary>The ranging dongle's distances (+DIST), through the service's own graph over the simulated dongle.</summary>
[Collection("service pipe")]
public class DongleDistanceTests
{
    [Fact]
    public async Task The_vault_moved_away_locks_the_session_by_the_dongles_distances_and_brought_near_unlocks_it()
    {
        await using var server = await StandInServer.StartAsync();
        server.AssignVault("HK5SIM0001", "ann", "ann@corp.example");
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        // Fake logging collects log records, so later assertions can check the measurement method
        // and the unlock message.
        builder.Services.AddFakeLogging();
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        // Ann's session is logged on and locked before the host is built, so the service starts at
        // a locked console.
        uint ann = workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        workstation.Lock(ann);
        using var host = builder.Build();
        StandIns.Join(host, workstation, server.Address.ToString());
        var vault = host.Services.GetRequiredService<SimulatedVault>();
        // The vault holds PIN 2468 and the account corp\ann/secret, the same pair the logon screen
        // client is given below.
        await VaultSetup.GiveUnlockAccountAsync(vault, "2468", @"corp\ann", "secret");
        await host.StartAsync();
        var settings = host.Services.GetRequiredService<ISettingsManager<ProximitySettings>>();
        var proximity = settings.Settings;
        // The chained assignment enables both proximity lock and proximity unlock; the settings
        // are saved before the logon screen connects.
        proximity.Proximity.EnabledLockByProximity = proximity.Proximity.EnabledUnlockByProximity = true;
        settings.SaveSettings(proximity);
        await using var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string> { [@"corp\ann"] = "secret" });
        await logonScreen.ConnectAsync();

        // Paired through the dongle, the vault near it (1.4 m) unlocks the session, the user giving the PIN at the logon screen.
        await PairAsync(host, vault);
        await UnlockAtTheLogonScreenAsync(logonScreen, "2468");
        workstation.Unlock(ann);
        // Locking by distance needs a tracked vault, so the test waits until the monitor names one
        // before moving the vault away.
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<IHwVaultProximityLockMonitor>().TrackedVaultId is not null));

        vault.ReportRssi(-80);   // 14 m
        // The log check confirms the lock was driven by a dongle channel-sounding distance, given
        // in cm.
        Assert.True(await Wait.Until(workstation.IsConsoleSessionLocked));
        Assert.Contains(host.Services.GetFakeLogCollector().GetSnapshot(), r => r.Message.Contains("cm (ChannelSounding)"));

        // Out of the dongle's reach its link goes; back near, the dongle links it again and it unlocks.
        var manager = host.Services.GetRequiredService<IHwVaultManager>();
        vault.ReportRssi(-100);
        // At -100 dBm the link is gone: the vault is neither connected nor detached.
        Assert.True(await Wait.Until(() => manager.ConnectedVaultIds.Count + manager.DetachedVaultIds.Count == 0));
        // Back near after the link was lost, the PIN is asked again at the logon screen.
        vault.ReportRssi(-52);
        await UnlockAtTheLogonScreenAsync(logonScreen, "2468");

        // Walked away again, it is released at the lock and keeps its link; brought near, it logs on with no PIN asked,
        // and the unlock names it.
        workstation.Unlock(ann);
        // Tracking must resume after this unlock before the second walk-away.
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<IHwVaultProximityLockMonitor>().TrackedVaultId is not null));
        vault.ReportRssi(-80);
        // A detached count of one shows that the vault was released at the lock but kept its link.
        Assert.True(await Wait.Until(() => workstation.IsConsoleSessionLocked() && manager.DetachedVaultIds.Count == 1));
        // Cleared so the next log check sees only records from this unlock.
        host.Services.GetFakeLogCollector().Clear();
        vault.ReportRssi(-52);
        // Next, called with the Logon code, gets a logon command carrying the stored account, with
        // no PIN step before it.
        Assert.Equal([@"corp\ann", "secret", ""], logonScreen.Next(CredentialProviderClient.Logon).Fields);
        Assert.Contains(host.Services.GetFakeLogCollector().GetSnapshot(), r => r.Message.Contains("(SN HK5SIM0001) within unlock range"));
        await host.StopAsync();
    }

    [Fact]
    public async Task The_vault_brought_to_touch_the_dongle_taps_and_a_distance_given_as_nan_gives_no_sample()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        // Logged on but not locked, so no unlock flow runs in this test.
        workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        using var host = builder.Build();
        var vault = host.Services.GetRequiredService<SimulatedVault>();
        await host.StartAsync();
        var seen = new ConcurrentQueue<string>();
        // The dongle-keyed distance source records each sample by its method name.
        host.Services.GetRequiredKeyedService<IHwVaultDistanceSource>("Dongle").DistanceMeasured += (_, e) => seen.Enqueue($"sample {e.Method}");
        host.Services.GetRequiredService<IDongleSessionHost>().EventReceived += (_, e) =>
        {
            // Raw dongle distance events are recorded as "nan" when the distance is null,
            // otherwise as "dist".
            if (e is DongleDistanceEvent d)
                seen.Enqueue(d.DistanceM is null ? "nan" : "dist");
        };
        var tapped = new TaskCompletionSource<string>();
        // The tap message carries the Windows device id, compared with the paired vault's id
        // below.
        host.Services.GetRequiredService<IMetaPubSub>().Subscribe<HwVaultTapConnectionStartedMessage>(m => { tapped.TrySetResult(m.WindowsDeviceId); return Task.CompletedTask; });

        // Paired and linked, the vault is ranged at 1.4 m (-52 dBm) once the run on its connection is over.
        await PairAsync(host, vault);
        var manager = host.Services.GetRequiredService<IHwVaultManager>();
        // Assert.Single requires exactly one connected vault.
        string id = manager.TryGetConnectedDevice(Assert.Single(manager.ConnectedVaultIds))!.WindowsDeviceId;
        // The test waits for the connection run to finish and a channel-sounding sample to arrive,
        // so the later signals are not read during connection setup.
        Assert.True(await Wait.Until(() => !host.Services.GetRequiredService<HwVaultConnectionOrchestrator>().IsWorking(id) && seen.Contains("sample ChannelSounding")));

        // A strong signal of -20 dBm must raise the tap for the same device.
        vault.ReportRssi(-20);
        Assert.Equal(id, await tapped.Task.WaitAsync(TimeSpan.FromSeconds(30)));

        // At -90 dBm the dongle reports a distance event with no value.
        vault.ReportRssi(-90);
        Assert.True(await Wait.Until(() => seen.Contains("nan")));
        // In the space-joined queue, a channel-sounding sample entered just before the nan entry
        // would read as this text.
        Assert.DoesNotContain("sample ChannelSounding nan", string.Join(' ', seen));
        await host.StopAsync();
    }

    /// <summary>The user gives the vault's PIN at the logon screen; the service logs on with the account stored on the vault.</summary>
    private static async Task UnlockAtTheLogonScreenAsync(CredentialProviderClient logonScreen, string pin)
    {
        // Code 8 asks for the PIN; its first field is sent back with the PIN in the CheckPin
        // command.
        await logonScreen.SendAsync(CredentialProviderClient.CheckPin, logonScreen.Next(8).Fields[0], pin);
        // After the PIN, the service sends the vault's stored account and an empty third field.
        Assert.Equal([@"corp\ann", "secret", ""], logonScreen.Next(CredentialProviderClient.Logon).Fields);
    }

    /// <summary>Pairs the vault through the dongle, as the Add device dialog does, and waits for its link.</summary>
    private static async Task PairAsync(IHost host, SimulatedVault vault)
    {
        // The dongle's link must be read before a pair request is made.
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<IDongleSessionHost>().Link.IsRead));
        // The vault's Bluetooth address is given with the "random" address type.
        var paired = await host.Services.GetRequiredService<IDonglePairingService>().PairAsync(new DongleAddress(vault.BluetoothAddress, "random"), default);
        Assert.Equal(DonglePairStage.Paired, paired.Stage);
        // Pairing alone is not enough: the helper also waits until the vault is connected.
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<IHwVaultManager>().ConnectedVaultIds.Count == 1));
    }

}
