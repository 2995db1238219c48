/*
 * Watches the Windows System event log for Kernel-Power events 506 and 507 and re-raises each
 * record as EventWritten, with its event id and a reason parsed from the event description. Start
 * creates and enables one watcher under a lock, and Dispose disables and releases it under the
 * same lock, so the two never race on the watcher field. The watcher calls OnEventRecordWritten on
 * its own thread. That handler formats the description, reduces it with ParseReason and catches
 * every exception, so none escapes to that thread.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.Eventing.Reader;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    // The single Windows event-log watcher for Kernel-Power 506/507 Modern Standby events
    public sealed class KernelPowerEventSource : IKernelPowerEventSource
    {
        public const int MODERN_STANDBY_ENTERED_EVENT_ID = 506;
        public const int MODERN_STANDBY_EXITED_EVENT_ID = 507;

        private const string LOG_NAME = "System";
        /// <summary>
        /// Filters by provider and event id at the log itself, so the handler only receives these
        /// two events.
        /// </summary>
        private const string QUERY =
            "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] " +
            "and (EventID=506 or EventID=507)]]";

        /// <summary>
        /// Matched case-insensitively at the start of a trimmed description line.
        /// </summary>
        private const string REASON_PREFIX = "Reason:";
        private const string UNKNOWN_REASON = "unknown";

        private readonly ILogger<KernelPowerEventSource> _logger;
        private readonly object _lock = new object();

        /// <summary>
        /// Null until Start succeeds and again after Dispose; read and written only under _lock.
        /// </summary>
        private EventLogWatcher _watcher;
        private bool _isDisposed;

        public event EventHandler<KernelPowerEventArgs> EventWritten;

        public KernelPowerEventSource(ILogger<KernelPowerEventSource> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start()
        {
            lock (_lock)
            {
                // A repeated Start does nothing, and a disposed instance never creates a watcher
                // that nothing would release.
                if (_isDisposed || _watcher != null)
                {
                    return;
                }

                try
                {
                    var watcher = new EventLogWatcher(new EventLogQuery(LOG_NAME, PathType.LogName, QUERY));
                    // Subscribing before enabling means no record is delivered before the handler
                    // is attached.
                    watcher.EventRecordWritten += OnEventRecordWritten;
                    watcher.Enabled = true;
                    // Assigned only after enabling succeeds, so on a caught failure the field
                    // stays null and a later Start can try again.
                    _watcher = watcher;

                    _logger.LogInformation("Watching the System event log for Kernel-Power events 506 and 507");
                }
                catch (Exception ex) when (ex is EventLogException || ex is UnauthorizedAccessException)
                {
                    // Without the event log Modern Standby transitions simply go undetected; the
                    // SystemEvents suspend/resume path keeps working for S3-era devices
                    _logger.LogWarning(ex, "Cannot watch the System event log for Kernel-Power events; " +
                        "Modern Standby sleep and wake will not be detected");
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    return;
                }

                // Set first, so a Start call waiting on the lock returns early instead of creating
                // a new watcher.
                _isDisposed = true;
                if (_watcher != null)
                {
                    // Delivery is stopped before the handler is removed and the watcher disposed.
                    _watcher.Enabled = false;
                    _watcher.EventRecordWritten -= OnEventRecordWritten;
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
        }

        // Pulls the Reason out of the 506/507 event description; Kernel-Power provides no other payload
        internal static string ParseReason(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return UNKNOWN_REASON;
            }

            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which the Trim on the
            // next line removes; only the first Reason line is used.
            foreach (var line in description.Split('\n'))
            {
                var trimmed = line.Trim();
                if (!trimmed.StartsWith(REASON_PREFIX, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For example, "Reason: Lid." becomes "Lid", and "Reason: ." trims to an empty
                // string, which is reported as unknown.
                var reason = trimmed.Substring(REASON_PREFIX.Length).Trim().TrimEnd('.').Trim();
                return reason.Length > 0 ? reason : UNKNOWN_REASON;
            }

            return UNKNOWN_REASON;
        }

        private void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                // A delivery error arrives as an event-less args instance
                if (e.EventException is Exception eventException)
                {
                    _logger.LogWarning(eventException, "Error while reading a Kernel-Power event");
                    return;
                }

                // The record is disposed once the event has been raised.
                using (var record = e.EventRecord)
                {
                    if (record == null)
                    {
                        return;
                    }

                    // Stays null when formatting fails, and ParseReason then yields the unknown
                    // reason.
                    string description = null;
                    try
                    {
                        description = record.FormatDescription();
                    }
                    catch (EventLogException ex)
                    {
                        // The provider metadata or message file is not installed - the event stays
                        // usable, just without the reason text
                        _logger.LogDebug(ex, "Kernel-Power event {EventId} has no readable description", record.Id);
                    }

                    // Subscribers run synchronously on the watcher thread, and any exception they
                    // throw is caught and logged by the outer handler.
                    EventWritten?.Invoke(this, new KernelPowerEventArgs(record.Id, ParseReason(description)));
                }
            }
            catch (Exception ex)
            {
                // This handler runs on a watcher thread, where an unhandled exception ends the process
                _logger.LogError(ex, "Error while handling a Kernel-Power event");
            }
        }
    }
}
