/*
 * An exception that carries the LogPageOutcome that ended a log read, alongside its message, so
 * callers can inspect it.
 */
using ZALNELIO.FwUpdate;

namespace ZALNELIO.Cli;

// <summary>What <c>device-log</c> is stopped by.</summary>
internal sealed class DeviceLogReadException : Exception
{
    public DeviceLogReadException(LogPageOutcome outcome, string message) : base(message) => Outcome = outcome;

    public LogPageOutcome Outcome { get; }
}
