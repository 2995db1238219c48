using System;

namespace SolriRio.Contracts.Services
{
    /// <summary>
    /// Carries the payload for an in-app toast request: its severity, the message shown to the
    /// user and how long it stays visible.
    /// </summary>
    public sealed class ToastRequestedEventArgs : EventArgs
    {
        public InAppToastSeverity Severity { get; }
        public string Message { get; }
        public TimeSpan Duration { get; }

        /// <summary>
        /// Values are stored as given; no check is made on an empty message or a zero or negative
        /// duration.
        /// </summary>
        public ToastRequestedEventArgs(InAppToastSeverity severity, string message, TimeSpan duration)
        {
            Severity = severity;
            Message = message;
            Duration = duration;
        }
    }
}
