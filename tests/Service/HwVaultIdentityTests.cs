/*
 * Starts the service with simulated vaults and a user signed in, then listens on a desktop pipe
 * client for the service's notifications. In one case the vault's certificate validates against
 * the root in the data folder and no identity failure is reported. In three cases the run ends as
 * "Identity validation failed.": a vault from a foreign root, a vault whose device info is
 * altered, and a data folder with no root file. Each failing case is then checked for its trust
 * state and for a refused PIN set.
 */
using System.Collections.Concurrent;
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Core.Modules.HwVault;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Auth.Trust;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class HwVaultIdentityTests
{
    /// <summary>
    /// Compared against each notification's Message text.
    /// </summary>
    private const string IdentityFailed = "Identity validation failed.";

    /// <summary>
    /// The service with a user signed in and the desktop listening to its notifications; the vaults (the launcher's
    /// own when none are given) come in range over Bluetooth once it listens. Without the root the launcher's PEM goes.
    /// </summary>
    private static async Task<(IHost Host, PubSubPipeClient Desktop, ConcurrentQueue<ShowNotificationMessage> Told)> StartAsync(
        bool withRoot, params SimulatedVault[] vaults)
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Logged on before the host is built, so the service starts with a user signed in.
        StandIns.Add(builder, data, vaults).Logon("ann", "corp", UnlockAccountType.Domain);
        if (!withRoot)
            File.Delete(Path.Combine(data, "ca_cert.pem"));
        var host = builder.Build();
        await host.StartAsync();
        var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        var told = new ConcurrentQueue<ShowNotificationMessage>();
        desktop.MetaPubSub.Subscribe<ShowNotificationMessage>(m => { told.Enqueue(m); return Task.CompletedTask; });
        Assert.True(await desktop.TrySubscribeOnServer<ShowNotificationMessage>());
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        return (host, desktop, told);
    }

    /// <summary>
    /// The device id is the prefix plus 12 upper-case hex digits; for example, 0xC0FFEE000001
    /// becomes BTHLEDevice\C0FFEE000001.
    /// </summary>
    private static HwVaultSessionClient Vault(PubSubPipeClient desktop, ulong address) =>
        new($@"BTHLEDevice\{address:X12}", new HwVaultIpcRpcPendingOperations(desktop, TimeSpan.FromSeconds(30)));

    /// <summary>
    /// The manager is looked up by the 12 hex digits alone; null means no connected device.
    /// </summary>
    private static DeviceTrust? TrustOf(IHost host, ulong address) =>
        host.Services.GetRequiredService<IHwVaultManager>().TryGetConnectedDevice($"{address:X12}")?.Trust;

    [Fact]
    public async Task The_simulated_vault_connects_and_its_certificate_from_the_launchers_root_validates()
    {
        var (host, desktop, told) = await StartAsync(withRoot: true);
        using (host)
        using (desktop)
        {
            // No server is set, so the run ends past the identity check, at the server's verdict.
            Assert.True(await Wait.Until(() => !told.IsEmpty));
            Assert.DoesNotContain(told, m => m.Message == IdentityFailed);
            Assert.True((await Vault(desktop, 0xC0FFEE000001).ValidateIdentityAsync()).Value);
            // Trust is read from the service's connected device, not from the pipe.
            Assert.Equal(DeviceTrust.Validated, TrustOf(host, 0xC0FFEE000001));
            await host.StopAsync();
        }
    }

    [Fact]
    public async Task A_vault_from_another_root_an_altered_device_info_record_or_no_root_file_ends_the_run_as_identity_validation_failed()
    {
        var foreign = new SimulatedVault("HK5SIM0002", 0xC0FFEE000002) { Issuer = new VaultRoot("CN=Another vault root") };
        var altered = new SimulatedVault("HK5SIM0003", 0xC0FFEE000003) { DeviceInfoAltered = true };
        // Without a root to check against, a vault is neither validated nor untrusted, and not let through.
        foreach (var (vault, withRoot, trust) in new[] { (foreign, true, DeviceTrust.Untrusted), (altered, true, DeviceTrust.Untrusted),
            (new SimulatedVault("HK5SIM0001", 0xC0FFEE000001), false, DeviceTrust.Unknown) })
        {
            // Each case gets its own host and data folder, disposed by the using blocks.
            var (host, desktop, told) = await StartAsync(withRoot, vault);
            using (host)
            using (desktop)
            {
                // Waits for the identity failure whose title names this vault's serial number.
                Assert.True(await Wait.Until(() => told.Any(m => m.Message == IdentityFailed && m.Title.Contains(vault.SerialNumber))));
                Assert.False((await Vault(desktop, vault.BluetoothAddress).ValidateIdentityAsync()).Value);
                Assert.Equal(trust, TrustOf(host, vault.BluetoothAddress));
                // A vault that fails its identity check refuses a PIN set with UntrustedHwVault.
                Assert.Equal(HwVaultIpcErrorCode.UntrustedHwVault, (await Vault(desktop, vault.BluetoothAddress).SetPinAsync("2468")).Failure?.Code);
                await host.StopAsync();
            }
        }
    }
}
