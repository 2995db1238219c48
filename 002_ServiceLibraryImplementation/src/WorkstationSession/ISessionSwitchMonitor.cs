/*
 * Reports Windows session switches as SessionChange arguments, so each one carries both the
 * session id and the switch reason.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    [SupportedOSPlatform("windows")]
    public interface ISessionSwitchMonitor
    {
        event EventHandler<SessionChange>? SessionSwitch;
    }
}
