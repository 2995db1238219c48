using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session
{
    /// <summary>
    /// Owns the one dongle session behind the whole seam and keeps its link. A dongle is exclusive
    /// equipment, so two handles to one port would answer every command twice; the gates share this
    /// host, and the connection plan's one dongle step is enough for the attempt on top of it
    /// </summary>
    internal interface IDongleSessionHost
    {
        /// <summary>
        /// The open session, or null before the first Open and after Close
        /// </summary>
        DongleSession Session { get; }

        /// <summary>
        /// The announced version, kept for the session's lifetime. Null up to the handshake
        /// </summary>
        DongleVersion? Version { get; }

        /// <summary>
        /// This is the link as last polled. OpenAsync leaves it in Standby, and PollNow only brings
        /// the next poll forward, so a newly requested link shows here only after a poll has run.
        /// </summary>
        DongleLinkState Link { get; }

        /// <summary>
        /// The event carries the new state, so a handler need not read Link back. Attach before
        /// OpenAsync if the settling into Standby that opening performs must be seen.
        /// </summary>
        event EventHandler<DongleLinkState> LinkChanged;

        /// <summary>
        /// A dongle event decoded by the session. Raised on the reader thread, so a consumer must hop
        /// off rather than write the link from here
        /// </summary>
        event EventHandler<DongleEvent> EventReceived;

        /// <summary>
        /// The session could not open, or stopped ending exchanges while still believed open. Raised on
        /// the reader thread like <see cref="EventReceived"/>
        /// </summary>
        event EventHandler SessionFaulted;

        /// <summary>
        /// True while this host owns an open session on this exact port
        /// </summary>
        bool IsOpenFor(string handle);

        /// <summary>
        /// Frames the handshake, reads the announced version, and leaves the link polling in Standby.
        /// Opening a host that already holds a session on <paramref name="dongle"/> returns its
        /// announced version without sending a second handshake
        /// </summary>
        Task<DongleVersion?> OpenAsync(UsbDeviceInfo dongle, CancellationToken cancellationToken);

        /// <summary>
        /// Ends the session and drops the announced version. A no-op when nothing is open
        /// </summary>
        /// <param name="handle">The port this close was queued for. Null closes whatever is open; a
        /// concrete handle closes only when the open session is still for that port, so a queued close
        /// cannot fell a session opened since. The await lands after the dispose, whichever happens
        /// first, because the dispose is what ends the exchange
        /// </param>
        Task CloseAsync(string? handle = null);

        /// <summary>
        /// Wakes the link poll early, off the cadence, so there is not a full poll delay between asking
        /// the connector for a link and seeing one
        /// </summary>
        void PollNow();
    }
}
