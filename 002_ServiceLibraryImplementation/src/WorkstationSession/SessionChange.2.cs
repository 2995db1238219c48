/*
 * Event arguments for a session switch, giving which session changed and why.
 */
using Microsoft.Win32;
using System;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    public class SessionChange : EventArgs
    {
        public SessionChange() :base() { }

        /// <summary>
        /// Both properties are settable, so they are filled in after construction.
        /// </summary>
        public uint SessionId { get; set; }

        public SessionSwitchReason Reason { get; set; }
    }
}
