using BlePhone;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Testing;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;
using Valvavan.BLE.Windows.Helpers;

namespace Security.Tests.Service;

/// <summary>
/// Sharing the collection with the other service tests makes xUnit run them one at a time.
/// </summary>
[Collection("service pipe")]
public class PowerServiceTests
{
    [Fact]
    public async Task A_suspend_then_a_resume_reach_the_power_module_and_the_phone_peripheral_which_the_radio_coming_back_does_not_subscribe_twice()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        builder.Services.AddFakeLogging();
        using var host = builder.Build();
        StandIns.Join(host, workstation, "");
        await host.StartAsync();
        var logs = host.Services.GetFakeLogCollector();
        // Category names are matched by suffix; messages must match exactly.
        int Count(string category, string message) => logs.GetSnapshot().Count(r => r.Category.EndsWith(category) && r.Message == message);
        bool Logged(string category, string message) => Count(category, message) > 0;
        Assert.True(await Wait.Until(() => Logged("ValvavanServiceBuilder", "PowerMonitoringModule started.")));

        var power = host.Services.GetRequiredService<IPowerEventPublisher>();
        power.Publish(PowerBroadcastStatus.Suspend);
        Assert.True(await Wait.Until(() => Logged("PowerTransitionCoordinator", "SystemEvents reported suspend") && Logged("BleControlModule", "System suspending, cleaning up BLE resources")));
        // Windows switches the radio off for the sleep and on again after the resume: both bring the peripheral back.
        var radio = (PoweredRadioMonitor)host.Services.GetRequiredService<IBluetoothRadioMonitor>();
        await Task.Delay(1000);   // the suspend's cleanup takes half a second
        // The radio goes off before the resume is published, so both the resume and the radio's
        // return below are separate chances to restart the peripheral.
        radio.SetPoweredOn(false);
        power.Publish(PowerBroadcastStatus.ResumeSuspend);
        Assert.True(await Wait.Until(() => Logged("PowerTransitionCoordinator", "SystemEvents reported resume") && Logged("BleControlModule", "System resumed, trying to reinitialize BLE")));
        radio.SetPoweredOn(true);
        // Three starts are expected: one at startup, one after the resume and one when the radio
        // comes back on.
        Assert.True(await Wait.Until(() => Count("BleControlModule", "Starting BLE advertising") == 3));

        // The module handles a phone's connection once.
        host.Services.GetRequiredService<PhoneBleManager>().Connect("phone-1");
        // This is checked right after Connect, with no polling, so the log line must already be
        // written when Connect returns.
        Assert.Equal(1, Count("BleControlModule", "Device phone-1 connected"));
        await host.StopAsync();
    }
}
