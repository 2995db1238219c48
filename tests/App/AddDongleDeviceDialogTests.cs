/*
 * Runs the service host and the desktop client side by side and drives the add-device dialog
 * through two passes. Each pass waits for the dongle link, scans until one vault is listed, pairs
 * it and waits for it to connect under the dongle's id. It then unplugs the simulated dongle,
 * waits for the session to end and for the vault to connect over Bluetooth, and plugs the dongle
 * back in. The second pass shows that pairing still works after the vault ran over Bluetooth.
 */
using HwVaultSim;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using SolriRio.Core.Modules.HwVault;
using SolriRio.ViewModels.Dialogs;
using ZALNELIO.FwUpdate;

namespace Security.Tests.App;

/// <summary>
/// xUnit runs the tests of one collection one after another, never in parallel with each other;
/// AppStringsTests shares this collection.
/// </summary>
[Collection("service pipe")]
public class AddDongleDeviceDialogTests
{
    [Fact]
    public async Task The_add_device_dialog_lists_the_vault_the_dongle_hears_pairs_it_and_does_so_again_after_the_vault_ran_over_Bluetooth_while_the_dongle_was_out()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        // A new folder path under the temp directory, unique per run through a hyphen-free GUID.
        StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        var usb = (SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>();
        var dongle = host.Services.GetRequiredService<IDongleSessionHost>();
        await host.StartAsync();
        using var desktop = DesktopHost.Build();
        await SolriRio.App.StartServicesAsync(desktop.Services);
        // If the catalog isn't ready within 30 seconds, WaitAsync throws a TimeoutException and
        // the test fails instead of hanging.
        await desktop.Services.GetRequiredService<IValvavanServiceChannel>().WaitForHwVaultCatalogReadyAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var vaults = desktop.Services.GetRequiredService<IHwVaultRegistry>();
        bool Connected(string id) => vaults.TryGet(id, out var vault) && vault.IsConnected;

        foreach (var round in new[] { "plugged in", "plugged in again" })
        {
            // The round name is the assert message, so a failure shows which pass broke.
            Assert.True(await Wait.Until(() => dongle.Link.IsRead), round);
            // As DialogFactory makes the dialog's model; the dialog's opening starts it.
            var dialog = new AddDongleDeviceDialogViewModel(desktop.Services.GetRequiredService<PubSubPipeClient>(),
                desktop.Services.GetRequiredService<ILogger<AddDongleDeviceDialogViewModel>>());
            await dialog.StartAsync();
            Assert.True(dialog.IsScanning, round);
            Assert.True(await Wait.Until(() => dialog.Candidates.Count == 1), round);
            Assert.Equal("Vault HK5SIM0001", dialog.Candidates[0].DisplayName);

            await dialog.Candidates[0].PairCommand.ExecuteAsync(null);
            Assert.True(await Wait.Until(() => dialog.IsPaired), round);
            // The vault connects under the dongle's id, also after it ran over Windows Bluetooth under its own.
            Assert.True(await Wait.Until(() => Connected("dongle#C0FFEE000001")), round);
            await dialog.StopAsync();
            usb.PluggedIn = false;
            Assert.True(await Wait.Until(() => dongle.Session is null), round);
            // Without the dongle the vault is connected over Windows Bluetooth.
            Assert.True(await Wait.Until(() => Connected(@"BTHLEDevice\C0FFEE000001")), round);
            usb.PluggedIn = true;
        }
        await host.StopAsync();
    }
}
