using System;
using System.Threading;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Device;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// One credential-workflow run admitted by the orchestrator: the device it runs for, the
/// single cancellation source its whole lifecycle shares and the audit cause awaiting its
/// logon claim. A session switch can end the run once, before its logon is claimed.
/// </summary>
internal sealed class HwVaultRunRegistration :
    IHwVaultLogonGate
{
    /// <summary>
    /// The state only moves away from Open once: either to LogonClaimed or to EndedBySessionSwitch,
    /// never both.
    /// </summary>
    private const int Open = 0;
    private const int LogonClaimed = 1;
    private const int EndedBySessionSwitch = 2;

    private readonly Func<WorkstationActionCause, Task> _recordCause;
    private int _state = Open;

    public HwVaultRunRegistration(
        IHwVaultDevice device,
        CancellationTokenSource cancellation,
        bool unlockPending,
        WorkstationActionCause? cause,
        Func<WorkstationActionCause, Task> recordCause)
    {
        Device = device ?? throw new ArgumentNullException(nameof(device));
        Cancellation = cancellation ?? throw new ArgumentNullException(nameof(cancellation));
        UnlockPending = unlockPending;
        Cause = cause;
        _recordCause = recordCause ?? throw new ArgumentNullException(nameof(recordCause));
    }

    /// <summary>The device the run connects to.</summary>
    public IHwVaultDevice Device { get; }

    /// <summary>The cancellation source every stage of the run honours.</summary>
    public CancellationTokenSource Cancellation { get; }

    /// <summary>True while the run waits for an unlock.</summary>
    public bool UnlockPending { get; }

    /// <summary>
    /// The workstation audit cause recorded when the run's logon claim lands, or <c>null</c>.
    /// </summary>
    public WorkstationActionCause? Cause { get; }

    /// <summary>
    /// The answer to the logon offer; <c>null</c> until it arrives.
    /// </summary>
    public bool? LogonAccepted { get; private set; }

    /// <summary>
    /// Ends the run on a session switch it cannot survive, once. Returns <c>true</c> only for
    /// the call that ended it, and only while the logon has not been claimed.
    /// </summary>
    public bool TryEndBySessionSwitch(SessionSwitchReason reason)
    {
        // A run waiting for unlock is ended by an unlock, logon or console connect; a run not
        // waiting is ended by a lock. Console disconnect and logoff end any run.
        var belongs = reason switch
        {
            SessionSwitchReason.ConsoleConnect
                or SessionSwitchReason.SessionLogon
                or SessionSwitchReason.SessionUnlock => UnlockPending,
            SessionSwitchReason.SessionLock => !UnlockPending,
            SessionSwitchReason.ConsoleDisconnect
                or SessionSwitchReason.SessionLogoff => true,
            _ => false,
        };

        // The compare-exchange makes only the first qualifying switch return true, and none after
        // a claim.
        return belongs
            && Interlocked.CompareExchange(ref _state, EndedBySessionSwitch, Open) == Open;
    }

    /// <summary>
    /// Claims the run's logon answer and records its audit cause. Refuses, and cancels the run,
    /// once the run has been cancelled or ended by a session switch.
    /// </summary>
    public async Task<bool> ClaimAsync()
    {
        // A claim fails if the run was cancelled or ended by a switch; a second claim after
        // LogonClaimed still succeeds and records the cause again.
        var claimed = !Cancellation.IsCancellationRequested
            && Interlocked.CompareExchange(ref _state, LogonClaimed, Open) != EndedBySessionSwitch;

        if (!claimed)
        {
            Cancel();
            return false;
        }

        if (Cause is not null)
        {
            // The cause is recorded only after the claim has won, so a switch-ended run never
            // records one.
            await _recordCause(Cause);
        }
        return true;
    }

    /// <summary>
    /// Records the answer to the logon offer.
    /// </summary>
    public void Answered(bool accepted) => LogonAccepted = accepted;

    /// <summary>
    /// Fires this run's own cancellation, ending whatever phase is awaiting it. Tolerates
    /// the teardown race in which the source was disposed first.
    /// </summary>
    public void Cancel()
    {
        try
        {
            // Cancel may run after the owner disposed the source, hence the catch below.
            Cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The source was disposed already; the run is over.
        }
    }
}
