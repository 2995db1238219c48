/*
 * Checks that in AppMode.Standard the service still serves the desktop and the logon screen but
 * connects no vault. The desktop host must see its catalog ready and its settings arrive. A
 * credential-provider client holding ann's password then connects. A simulated phone sends command
 * 1, and ann's name and password must reach the logon screen. Last, the desktop's vault registry
 * must stay empty for five seconds, though a simulated vault is in range.
 */
using BlePhone;
using CredentialProvider;
using HwVaultSim;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using SolriRio.Common.AppMode;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Modules.ServiceSettingsObserver;
using ZALNELIO.FwUpdate;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class StandardTierTests
{
    [Fact]
    public async Task In_the_standard_tier_the_desktop_gets_its_settings_and_no_vault_and_a_phone_still_unlocks()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), AppMode.Standard);
        // The session starts locked, so the logon screen is the one the phone unlocks.
        workstation.Lock(workstation.Logon("ann", "corp", UnlockAccountType.Domain));
        using var host = builder.Build();
        ((SimulatedDongleUsb)host.Services.GetRequiredService<IUsbDeviceEnumerator>()).PluggedIn = false;
        await host.StartAsync();

        using var desktop = Security.Tests.App.DesktopHost.Build();
        await SolriRio.App.StartServicesAsync(desktop.Services);
        // The test fails with a TimeoutException if the desktop does not report its vault catalog
        // ready within 30 seconds.
        await desktop.Services.GetRequiredService<IValvavanServiceChannel>().WaitForHwVaultCatalogReadyAsync().WaitAsync(TimeSpan.FromSeconds(30));
        var settings = desktop.Services.GetRequiredService<IServiceSettingsObserver>();
        // Waits until the desktop's settings observer shows the service's settings have arrived.
        Assert.True(await Wait.Until(() => settings.AutomaticallyCheckForUpdates));

        await using var logonScreen = new CredentialProviderClient(CredentialProviderProxy.PipeName, new Dictionary<string, string> { ["ann"] = "secret" });
        await logonScreen.ConnectAsync();
        // The phone command is only written once the service reports the logon screen connected.
        Assert.True(await Wait.Until(() => host.Services.GetRequiredService<ICredentialProviderConnectionMonitor>().IsCredentialProviderConnected));
        var phones = host.Services.GetRequiredService<PhoneBleManager>();
        phones.Connect("phone-1");
        phones.WriteCommand("phone-1", 1, true, "Pixel", "ann", "secret");
        // The logon fields expected are the name, the password and an empty third field.
        Assert.Equal(new[] { "ann", "secret", "" }, logonScreen.Next(CredentialProviderClient.Logon).Fields);

        // The simulated vault is in range, but without the HwVault module nothing connects it.
        Assert.False(await Wait.Until(() => desktop.Services.GetRequiredService<IHwVaultRegistry>().GetSnapshot().Count > 0, 5000));
        await host.StopAsync();
    }
}
