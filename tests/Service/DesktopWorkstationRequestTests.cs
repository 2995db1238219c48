using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using ServiceLibrary.Implementation.ScreenActivation;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Modules.WorkstationRequests;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class DesktopWorkstationRequestTests
{
    [Fact]
    public async Task The_services_lock_request_locks_the_console_session_through_the_desktop_and_its_screen_request_wakes_the_screen()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        StandIns.Join(host, workstation, "");
        await host.StartAsync();
        // Logon returns the session id; the lock handler and the listener both use it.
        uint ann = workstation.Logon("ann", "CORP", UnlockAccountType.Domain);
        var locked = new TaskCompletionSource();
        // Completes only for a lock of ann's session; other sessions and other reasons are
        // ignored.
        workstation.SessionChanged += (id, reason) => { if (id == ann && reason == SessionSwitchReason.SessionLock) locked.TrySetResult(); };

        // The pipe name matches the one the service listens on.
        using var pipe = new PubSubPipeClient("SolriRioServicePipe");
        await pipe.ConnectToServer(30000);
        var input = new TaskCompletionSource();
        // The first delegate locks ann's session and reports success; the second only signals that
        // input was sent and returns a fixed pair.
        var listener = new WorkstationRequestListener(pipe, workstation, (int)ann,
            () => { workstation.Lock(ann); return true; }, () => { input.TrySetResult(); return (1u, 1); },
            NullLogger<WorkstationRequestListener>.Instance);
        // The listener must be initialized before the service's lock request, or the request has
        // no one to answer it.
        await listener.InitializeAsync();

        await host.Services.GetRequiredService<IWorkstationLocker>().RequestLockAsync();
        await locked.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Ann's session is still the console session after the lock.
        Assert.Equal(ann, workstation.GetConsoleSessionId());

        // A phone logon on the locked console wakes the screen first.
        host.Services.GetRequiredService<MobileLogonCurtainLifter>().LiftIfLocked();
        // The curtain lifter acts only if the console is locked, which the earlier lock ensures.
        await input.Task.WaitAsync(TimeSpan.FromSeconds(30));

        await host.StopAsync();
    }
}
