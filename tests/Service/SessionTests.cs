/*
 * Drives the console-session monitor and the workstation locker with a simulated workstation and
 * no host. Session changes flow from the workstation through SessionSwitchMonitor into
 * ConsoleSessionMonitor, which records each reason. The first lock request is answered by a
 * subscriber that locks the session, and the session stays on the console. With that subscriber
 * removed, the request ends with the session disconnected from the console.
 */
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils.WorkstationHelper;
using Workstation;

namespace Security.Tests.Service;

public class SessionTests
{
    [Fact]
    public async Task Console_session_changes_reach_the_locker_which_disconnects_a_session_nobody_locked()
    {
        var workstation = new SimulatedWorkstation();
        var switches = new SessionSwitchMonitor();
        // Without this wiring the console monitor would see no session changes at all.
        workstation.SessionChanged += switches.Notify;
        var console = new ConsoleSessionMonitor(switches, workstation, NullLogger<ConsoleSessionMonitor>.Instance);
        var seen = new List<SessionSwitchReason>();
        console.SessionSwitch += (_, reason) => seen.Add(reason);
        var bus = new MetaPubSub();
        var locker = new WorkstationLocker(bus, console, workstation, TimeProvider.System, NullLogger<WorkstationLocker>.Instance);

        uint ann = workstation.Logon("ann", "corp", UnlockAccountType.Domain);
        Assert.Contains(SessionSwitchReason.SessionLogon, seen);

        // The desktop client that answers the lock request locks the session itself.
        Func<LockWorkstationMessage, Task> desktop = _ => { workstation.Lock(ann); return Task.CompletedTask; };
        // The locker publishes a LockWorkstationMessage on the bus; this subscriber stands in for
        // the desktop answering it.
        bus.Subscribe(desktop);
        await locker.RequestLockAndEnsure();
        // The same session stays on the console; it is locked, not disconnected.
        Assert.Equal(ann, workstation.GetConsoleSessionId());
        Assert.True(workstation.IsConsoleSessionLocked());

        // With no client to lock it, the session is disconnected from the console.
        bus.Unsubscribe(desktop);
        // The session is unlocked so that the second request does not start from an already locked
        // session.
        workstation.Unlock(ann);
        // Clearing the list means the ConsoleDisconnect below can only come from the second
        // request.
        seen.Clear();
        await locker.RequestLockAndEnsure();
        Assert.NotEqual(ann, workstation.GetConsoleSessionId());
        Assert.Contains(SessionSwitchReason.ConsoleDisconnect, seen);
    }
}
