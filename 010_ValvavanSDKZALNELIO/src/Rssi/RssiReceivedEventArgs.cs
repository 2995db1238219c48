/*
 * One signal-strength sample that is set only at construction, with its arrival time and source.
 */
using System;

namespace Valvavan.SDK.ZALNELIO.Rssi;

public sealed class RssiReceivedEventArgs : EventArgs
{
    public int    Rssi        { get; init; }

    public int    T           { get; init; }

    public DateTimeOffset ReceivedAt { get; init; }

    public RssiSampleSource Source { get; init; }
}
