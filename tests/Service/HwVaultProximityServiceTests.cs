using CredentialProvider;
using HwVaultSim;
using ManagementServer;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Modules.HwVault;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.RangingDongle;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;
using Workstation;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.Service;

/// <summary>
/// The service's own graph with simulated vaults in range and the stand-in logon screen: the vaults' RSSI
/// walks them near (-45 dBm) and away (-80 dBm, about 14 m, still ranged by the dongle), with lock at 500 cm, unlock at 150 cm and a 2 s lock delay.
/// </summary>
[Collection("service pipe")]
public class HwVaultProximityServiceTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_vault_that_locked_the_session_by_walking_away_unlocks_it_again_when_near_and_another_one_stays_suppressed(bool dongle)
    {
        var vault = new SimulatedVault("HK5SIM0001", 0xC0FFEE000001);
        var other = new SimulatedVault("HK5SIM0002", 0xC0FFEE000002);
        await using var rig = await Rig.StartAsync(dongle, vault, other);
        await rig.UnlockNearAsync(vault);
        Assert.Equal(1, rig.PinPrompts);

        // Walking away locks the session; the second vault, near at the lock, is released and suppressed.
        Assert.True(await rig.WhileReportingAsync(() => rig.Locked, (vault, -80), (other, -45)));
        Assert.False(await rig.WhileReportingAsync(() => !rig.Locked, 3000, (other, -45)));

        // The vault that walked away comes back: it unlocks with its kept PIN session.
        await rig.UnlockNearAsync(vault, other);
        Assert.Equal(1, rig.PinPrompts);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task After_the_users_own_lock_the_vault_stays_suppressed_until_a_manual_connect_which_unlocks(bool dongle)
    {
        var vault = new SimulatedVault("HK5SIM0001", 0xC0FFEE000001);
        await using var rig = await Rig.StartAsync(dongle, vault);
        await rig.UnlockNearAsync(vault);

        // Win+L, then the logon screen's link.
        rig.Workstation.Lock(rig.Ann);
        Assert.False(await rig.WhileReportingAsync(() => !rig.Locked, 3000, (vault, -45)));
        await rig.LogonScreen.SendAsync(CredentialProviderClient.CommandLinkPressed);
        await rig.UnlockNearAsync(vault);

        // Win+L, then the desktop's Connect.
        rig.Workstation.Lock(rig.Ann);
        Assert.False(await rig.WhileReportingAsync(() => !rig.Locked, 3000, (vault, -45)));
        await rig.Bus.Publish(new StartHwVaultPairedConnectionMessage(rig.DeviceIdOf(vault)));
        await rig.UnlockNearAsync(vault);
        Assert.Equal(1, rig.PinPrompts);
    }

    /// <summary>The service, the management server, the logon screen (PIN and logon answered) and the desktop's lock.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        private const string Pin = "2468";
        private readonly CancellationTokenSource _stop = new();
        private StandInServer _server = null!;
        private IHost _host = null!;
        private int _pinPrompts;

        public SimulatedWorkstation Workstation { get; private set; } = null!;
        public uint Ann { get; private set; }
        public CredentialProviderClient LogonScreen { get; private set; } = null!;
        public IMetaPubSub Bus => _host.Services.GetRequiredService<IMetaPubSub>();
        public IHwVaultManager Manager => _host.Services.GetRequiredService<IHwVaultManager>();
        public int PinPrompts => _pinPrompts;
        public bool Locked => Workstation.IsConsoleSessionLocked();

        public string DeviceIdOf(SimulatedVault vault) =>
            Manager.PairedVaults.Single(v => v.BluetoothAddress == vault.BluetoothAddress).WindowsDeviceId;

        public static async Task<Rig> StartAsync(bool dongle, params SimulatedVault[] vaults)
        {
            var rig = new Rig { _server = await StandInServer.StartAsync() };
            foreach (var vault in vaults)
            {
                await VaultSetup.GiveUnlockAccountAsync(vault, Pin, @"CORP\ann", "secret");
                rig._server.AssignVault(vault.SerialNumber, "ann", "ann@corp.example");
            }
            var builder = SolriRio.Service.Program.CreateBuilder([]);
            rig.Workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), vaults);
            rig.Ann = rig.Workstation.Logon("ann", "corp", UnlockAccountType.Domain);
            rig.Workstation.Lock(rig.Ann);
            rig._host = builder.Build();
            StandIns.Join(rig._host, rig.Workstation, rig._server.Address.ToString());
            ((SimulatedDongleUsb)rig._host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = dongle;
            var settings = rig._host.Services.GetRequiredService<ISettingsManager<ProximitySettings>>();
            var proximity = settings.Settings;
            proximity.Proximity = new HwVaultProximitySettings
            {
                LockProximity = 500, UnlockProximity = 150, LockDelay = 2, EnabledLockByProximity = true, EnabledUnlockByProximity = true,
            };
            settings.SaveSettings(proximity);
            // The desktop locks the session when the service asks.
            rig.Bus.Subscribe<LockWorkstationMessage>(_ => { rig.Workstation.Lock(rig.Ann); return Task.CompletedTask; });
            await rig._host.StartAsync();
            try
            {
                rig.LogonScreen = new CredentialProviderClient("SolriRioCredentialProviderPipe", new Dictionary<string, string> { [@"CORP\ann"] = "secret" });
                await rig.LogonScreen.ConnectAsync(30000);
                _ = Task.Run(() => rig.AnswerAsync(rig._stop.Token));

                if (dongle)
                {
                    // The Add device dialog offers a pair once the dongle has answered.
                    Assert.True(await Wait.Until(() => rig._host.Services.GetRequiredService<IDongleSessionHost>().Link.IsRead));
                    await rig.Bus.Publish(new RangingDonglePairMessage { Address = vaults[0].BluetoothAddress.ToString("X12") });
                }
                Assert.True(await Wait.Until(() => rig.Manager.ConnectedVaultIds.Count == (dongle ? 1 : vaults.Length)));
                return rig;
            }
            catch
            {
                await rig.DisposeAsync();
                throw;
            }
        }

        /// <summary>The user at the logon screen: enters the PIN when asked; Windows unlocks the session on an accepted logon.</summary>
        private async Task AnswerAsync(CancellationToken ct)
        {
            try
            {
                foreach (var command in LogonScreen.Received.GetConsumingEnumerable(ct))
                {
                    if (command.Code is 8 or 10 or 11)
                    {
                        Interlocked.Increment(ref _pinPrompts);
                        await LogonScreen.SendAsync(CredentialProviderClient.CheckPin, command.Fields[0], Pin);
                    }
                    else if (command.Code == CredentialProviderClient.Logon && command.Fields is [@"CORP\ann", "secret", ..])
                        Workstation.Unlock(Ann);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>Reports the vaults' RSSI every 200 ms until the condition holds or the time is up.</summary>
        public async Task<bool> WhileReportingAsync(Func<bool> condition, int timeoutMs, params (SimulatedVault Vault, int Rssi)[] reports)
        {
            for (int waited = 0; !condition(); waited += 200)
            {
                if (waited >= timeoutMs)
                    return false;
                foreach (var (vault, rssi) in reports)
                    vault.ReportRssi(rssi);
                await Task.Delay(200);
            }
            return true;
        }

        public Task<bool> WhileReportingAsync(Func<bool> condition, params (SimulatedVault Vault, int Rssi)[] reports) =>
            WhileReportingAsync(condition, 30000, reports);

        /// <summary>The vaults near until the session unlocks.</summary>
        public async Task UnlockNearAsync(params SimulatedVault[] vaults) =>
            Assert.True(await WhileReportingAsync(() => !Locked, [.. vaults.Select(v => (v, -45))]));

        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            if (LogonScreen is not null)
                await LogonScreen.DisposeAsync();
            await _host.StopAsync();
            _host.Dispose();
            await _server.DisposeAsync();
        }
    }
}
