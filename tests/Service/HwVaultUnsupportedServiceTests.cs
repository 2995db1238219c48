/*
 * Checks that the service warns the desktop when it cannot read a vault's device info. The real
 * service host is started with the StandIns workstation and one simulated vault whose device info
 * comes back short. A pipe client then acts as the desktop, asks the service to connect that
 * vault, and waits for a Warning notification. The vault's serial is expected as the title and at
 * the start of the message.
 */
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.FwUpdate;

namespace Security.Tests.Service;

/// <summary>
/// xUnit never runs tests in the same collection in parallel, and every test in this collection
/// uses the one named pipe "SolriRioServicePipe".
/// </summary>
[Collection("service pipe")]
public class HwVaultUnsupportedServiceTests
{
    [Fact]
    public async Task A_vault_whose_device_info_cannot_be_read_gives_the_desktop_a_warning_with_its_name()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        // Each run gets a fresh temp folder named after a new GUID, so no state from an earlier
        // run is read back.
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")),
            new SimulatedVault("HK5SIM0001", 0xC0FFEE000001) { ShortDeviceInfo = true });
        workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        using var host = builder.Build();
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        using var desktop = new PubSubPipeClient("SolriRioServicePipe");
        await desktop.ConnectToServer(30000);
        // Only the first warning is kept: TrySetResult ignores any later one instead of throwing.
        var warned = new TaskCompletionSource<ShowNotificationMessage>();
        desktop.MetaPubSub.Subscribe<ShowNotificationMessage>(m =>
        {
            // Notifications of other types reach this handler too and are ignored.
            if (m.Type == NotificationsTypes.Warning)
                warned.TrySetResult(m);
            return Task.CompletedTask;
        });
        // The server subscription must succeed before the connect request is published; otherwise
        // the warning would not be forwarded to this client.
        Assert.True(await desktop.TrySubscribeOnServer<ShowNotificationMessage>());

        // The user presses the vault's Connect.
        await desktop.PublishOnServer(new StartHwVaultPairedConnectionMessage(@"BTHLEDevice\C0FFEE000001"));
        // If no warning arrives within 30 seconds, WaitAsync throws a TimeoutException and the
        // test fails.
        var warning = await warned.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Vault HK5SIM0001", warning.Title);
        Assert.StartsWith("Vault HK5SIM0001 runs firmware", warning.Message);
        await host.StopAsync();
    }
}
