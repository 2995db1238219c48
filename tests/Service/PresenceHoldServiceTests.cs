/*
 * Checks when the service tells the desktop to hold presence. The desktop asks through
 * PipePresenceHoldServiceClient over the service pipe. The test turns the presence-hold and
 * lock-by-proximity settings on through the host's settings manager. It then waits for the vault
 * manager to report a connected vault. The answer is expected to be true only while the setting is
 * on, a vault is connected and the session is open; it goes false again once the session locks.
 */
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Modules.PresenceHold;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Management;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class PresenceHoldServiceTests
{
    [Fact]
    public async Task The_desktop_is_told_to_hold_presence_only_with_the_hold_on_a_vault_connected_and_the_session_open()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        uint ann = workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        using var host = builder.Build();
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();
        using var pipe = new PubSubPipeClient("SolriRioServicePipe");
        await pipe.ConnectToServer(30000);
        var desktop = new PipePresenceHoldServiceClient(pipe);

        // With the settings as first loaded, the service answers false.
        Assert.False(await desktop.ShouldHoldAsync());
        var settings = host.Services.GetRequiredService<ISettingsManager<ProximitySettings>>();
        var hold = settings.Settings;
        hold.PresenceHold.Enabled = true;
        hold.Proximity.EnabledLockByProximity = true;
        // SaveSettings stores the change in the host; the next line reads Enabled back over the
        // pipe.
        settings.SaveSettings(hold);
        Assert.True((await desktop.GetSettingsAsync()).Enabled);

        var vaults = host.Services.GetRequiredService<IHwVaultManager>();
        // Polls every 20 ms, up to 500 times (about 10 seconds), and stops as soon as any vault is
        // connected.
        for (int i = 0; i < 500 && vaults.ConnectedVaultIds.Count == 0; i++) await Task.Delay(20);
        Assert.True(await desktop.ShouldHoldAsync());
        workstation.Lock(ann);
        // The vault is still connected here, so only the lock turns the answer back to false.
        Assert.False(await desktop.ShouldHoldAsync());
        await host.StopAsync();
    }
}
