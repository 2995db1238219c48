/*
 * Turns the dongle's bonds reply into a read-only list of peer addresses plus the bond pool size;
 * the list members simply pass through to Bonds.
 */
using System.Collections;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

/// <summary>The peers the dongle holds bonds for (<c>OK capacity=N bonds=A,B…</c>), and the size of its bond pool.</summary>
public sealed class DongleBonds(IReadOnlyList<DongleAddress> bonds, int capacity) : IReadOnlyList<DongleAddress>
{
    public IReadOnlyList<DongleAddress> Bonds { get; } = bonds;

    public int Capacity { get; } = capacity;

    /// <summary>
    /// When the capacity field is missing or not a number, Capacity is 0, so IsFull is true even
    /// with no bonds.
    /// </summary>
    public bool IsFull => Bonds.Count >= Capacity;

    /// <summary>
    /// Compares only the address value, so a bond parsed without a type still matches a scanned
    /// peer.
    /// </summary>
    public bool Contains(DongleAddress address) => Bonds.Any(b => b.SameDevice(address));

    /// <summary>
    /// Bad entries are dropped: "OK capacity=4 bonds=A1B2C3D4E5F6,zz" gives one bond and capacity
    /// 4.
    /// </summary>
    public static DongleBonds Parse(string line) => new(
        [.. (DongleLink.Field(line, "bonds") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(DongleAddress.TryParse).OfType<DongleAddress>()],
        DongleLink.FieldInt(line, "capacity", 0));

    public int Count => Bonds.Count;

    public DongleAddress this[int index] => Bonds[index];

    public IEnumerator<DongleAddress> GetEnumerator() => Bonds.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
