using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;
using System;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    /// <summary>
    /// Hands the power events on to the coordinator: Kernel-Power 506/507 as Modern Standby entered and
    /// exited, and the power broadcasts the host publishes (suspend, the resume kinds) as system events.
    /// </summary>
    internal sealed class PowerMonitoringModule : IDisposable
    {
        private readonly IPowerTransitionCoordinator _coordinator;
        private readonly IKernelPowerEventSource _kernelPowerEvents;
        private readonly IPowerEventPublisher _powerEvents;
        private readonly ILogger<PowerMonitoringModule> _logger;

        public PowerMonitoringModule(IPowerTransitionCoordinator coordinator, IKernelPowerEventSource kernelPowerEvents,
            IPowerEventPublisher powerEvents, ILogger<PowerMonitoringModule> logger)
        {
            _coordinator = coordinator;
            _kernelPowerEvents = kernelPowerEvents;
            _powerEvents = powerEvents;
            _logger = logger;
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
        }
    }
}
