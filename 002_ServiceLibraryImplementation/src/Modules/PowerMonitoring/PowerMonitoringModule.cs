using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using static ServiceLibrary.Implementation.Modules.PowerMonitoring.NativeMethods;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    /// <summary>
    /// Hands the power events on to the coordinator: Kernel-Power 506/507 as Modern Standby entered and
    /// exited, and the power broadcasts its hidden window publishes (suspend, the resume kinds) as system events.
    /// </summary>
    internal sealed class PowerMonitoringModule : IDisposable
    {
        private readonly IPowerTransitionCoordinator _coordinator;
        private readonly IKernelPowerEventSource _kernelPowerEvents;
        private readonly IPowerEventPublisher _powerEvents;
        private readonly ILogger<PowerMonitoringModule> _logger;
        private readonly Func<Action<PowerBroadcastStatus>, IDisposable?> _createPowerEventWindow;
        private IDisposable? _powerEventWindow;

        /// <summary>
        /// createPowerEventWindow makes what receives the host's power broadcasts and hands each to the
        /// callback it is given; by default the hidden power window, on a thread of its own.
        /// </summary>
        public PowerMonitoringModule(IPowerTransitionCoordinator coordinator, IKernelPowerEventSource kernelPowerEvents,
            IPowerEventPublisher powerEvents, ILogger<PowerMonitoringModule> logger,
            Func<Action<PowerBroadcastStatus>, IDisposable?>? createPowerEventWindow = null)
        {
            _coordinator = coordinator;
            _kernelPowerEvents = kernelPowerEvents;
            _powerEvents = powerEvents;
            _logger = logger;
            _createPowerEventWindow = createPowerEventWindow ?? (publish => new PowerEventWindowThread(logger, publish));
        }

        public void Start()
        {
            _kernelPowerEvents.EventWritten += OnKernelPowerEvent;
            _powerEvents.PowerEventReceived += OnPowerEvent;
            try
            {
                _kernelPowerEvents.Start();
            }
            catch (Exception ex)
            {
                // Without the event log only the broadcasts report power transitions.
                _logger.LogWarning(ex, "Kernel-Power events can't be watched");
            }
            try
            {
                _powerEventWindow = _createPowerEventWindow(_powerEvents.Publish);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Power broadcasts can't be received");
            }
        }

        private void OnKernelPowerEvent(object? sender, KernelPowerEventArgs e)
        {
            if (e.EventId == KernelPowerEventSource.MODERN_STANDBY_ENTERED_EVENT_ID)
                _coordinator.ReportModernStandbyEntered(e.Reason);
            else if (e.EventId == KernelPowerEventSource.MODERN_STANDBY_EXITED_EVENT_ID)
                _coordinator.ReportModernStandbyExited(e.Reason);
        }

        private void OnPowerEvent(PowerBroadcastStatus status)
        {
            switch (status)
            {
                case PowerBroadcastStatus.Suspend:
                    _coordinator.ReportSystemEventsSuspend();
                    break;
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeAutomatic:
                case PowerBroadcastStatus.ResumeCritical:
                    _coordinator.ReportSystemEventsResume();
                    break;
            }
        }

        public void Dispose()
        {
            _kernelPowerEvents.EventWritten -= OnKernelPowerEvent;
            _powerEvents.PowerEventReceived -= OnPowerEvent;
            _powerEventWindow?.Dispose();
        }

        /// <summary>
        /// The hidden power window on a thread that runs its message loop (a window's messages come to the
        /// thread that made it). Disposing ends the loop; the window is destroyed on its thread.
        /// </summary>
        private sealed class PowerEventWindowThread : IDisposable
        {
            private readonly Thread _thread;
            private uint _threadId;

            public PowerEventWindowThread(ILogger logger, Action<PowerBroadcastStatus> publish)
            {
                using var created = new ManualResetEventSlim();
                ExceptionDispatchInfo? failure = null;
                _thread = new Thread(() =>
                {
                    PowerEventWindow window;
                    try
                    {
                        // No module follows the power settings (display, power source), only the broadcasts.
                        window = new PowerEventWindow(logger, publish, (_, _, _) => { });
                        _threadId = GetCurrentThreadId();
                    }
                    catch (Exception ex)
                    {
                        failure = ExceptionDispatchInfo.Capture(ex);
                        return;
                    }
                    finally
                    {
                        created.Set();
                    }
                    while (GetMessage(out MSG msg, IntPtr.Zero, 0, 0) > 0)
                    {
                        TranslateMessage(ref msg);
                        DispatchMessage(ref msg);
                    }
                    window.Dispose();
                }) { IsBackground = true, Name = nameof(PowerEventWindow) };
                _thread.Start();
                created.Wait();
                failure?.Throw();
            }

            public void Dispose()
            {
                PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
                _thread.Join();
            }
        }
    }
}
