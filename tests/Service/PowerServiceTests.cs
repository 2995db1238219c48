using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Testing;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class PowerServiceTests
{
    [Fact]
    public async Task A_suspend_then_a_resume_reach_the_power_module_and_the_phone_peripheral()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        // Fake logging is registered before Build, so the log collector can be read back from the
        // host.
        builder.Services.AddFakeLogging();
        using var host = builder.Build();
        StandIns.Join(host, workstation, "");
        await host.StartAsync();
        var logs = host.Services.GetFakeLogCollector();
        // Categories are full type names; EndsWith matches them by the short class name.
        bool Logged(string category, string message) => logs.GetSnapshot().Any(r => r.Category.EndsWith(category) && r.Message == message);
        // Power events are published only after the module has started, or they could be missed.
        Assert.True(await Wait.Until(() => Logged("ValvavanServiceBuilder", "PowerMonitoringModule started.")));

        var power = host.Services.GetRequiredService<IPowerEventPublisher>();
        power.Publish(PowerBroadcastStatus.Suspend);
        // The suspend must reach both the coordinator and the BLE module.
        Assert.True(await Wait.Until(() => Logged("PowerTransitionCoordinator", "SystemEvents reported suspend") && Logged("BleControlModule", "System suspending, cleaning up BLE resources")));
        power.Publish(PowerBroadcastStatus.ResumeSuspend);
        Assert.True(await Wait.Until(() => Logged("PowerTransitionCoordinator", "SystemEvents reported resume") && Logged("BleControlModule", "System resumed, trying to reinitialize BLE")));
        await host.StopAsync();
    }
}
