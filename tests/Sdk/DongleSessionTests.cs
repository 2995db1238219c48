/*
 * Drives DongleSession over a SimulatedDongle that has a bond capacity and a set of simulated
 * vaults in range. The tests check the version, pairing, autoconnect, status and bond replies and
 * the events the session raises. Open attaches the event collector before opening the session, so
 * early events are kept. It returns both the session and the events for each test to dispose and
 * inspect. The theory pins down which text DongleAddress.TryParse accepts.
 */
using HwVaultSim;
using Microsoft.Extensions.Logging.Abstractions;
using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;

namespace Security.Tests.Sdk;

public class DongleSessionTests
{
    private static readonly DongleAddress VaultAddress = new(0xC0FFEE001234, "random");

    private static (DongleSession Session, List<DongleEvent> Events) Open(int bondCapacity, params SimulatedVault[] inRange)
    {
        var session = new DongleSession(new SimulatedDongle("RD-77", bondCapacity, inRange), NullLogger<DongleSession>.Instance);
        var events = new List<DongleEvent>();
        // The same lock guards each read of the list in the tests.
        session.EventReceived += (_, e) => { lock (events) events.Add(e); };
        session.Open();
        return (session, events);
    }

    [Fact]
    public async Task Version_pair_arm_and_status_through_the_line_protocol()
    {
        var (session, events) = Open(4, new SimulatedVault("HK5-0001", VaultAddress.Value));
        using var _ = session;

        DongleVersion version = await session.GetVersionAsync();
        Assert.Equal(("dongle", "RD-77"), (version.Variant, version.Serial));

        // Pairing and then arming autoconnect for the same address gives a status with a relay to
        // the armed peer.
        Assert.True((await session.PairAsync(VaultAddress)).IsOk);
        Assert.True((await session.ArmAutoconnectAsync(VaultAddress)).IsOk);
        DongleStatus status = await session.GetStatusAsync();

        Assert.True(status.HasRelayToArmedPeer);
        Assert.True((await session.GetBondsAsync()).Contains(VaultAddress));
        // Pair events for the vault go through pending before ok.
        lock (events)
            Assert.Equal(["pending", "ok"], events.OfType<DonglePairEvent>().Where(p => p.Address.SameDevice(VaultAddress)).Select(p => p.Stage));
        // Once the link is reported down, status shows no connection.
        Assert.True((await session.DisconnectAndAwaitLinkDownAsync()).IsOk);
        Assert.False((await session.GetStatusAsync()).Connected);
    }

    [Fact]
    public async Task A_full_bond_pool_refuses_the_pair_and_reports_it()
    {
        var other = new SimulatedVault("HK5-0002", 0x112233445566);
        // A bond capacity of 1, filled by the first pair below.
        var (session, events) = Open(1, new SimulatedVault("HK5-0001", VaultAddress.Value), other);
        using var _ = session;
        await session.PairAsync(VaultAddress);

        // The second vault's address is built from its own Bluetooth address.
        DongleReply refused = await session.PairAsync(new DongleAddress(other.BluetoothAddress, "random"));

        Assert.False(refused.IsOk);
        DongleBonds bonds = await session.GetBondsAsync();
        Assert.True(bonds.IsFull);
        Assert.Single(bonds);
        // The refusal is also raised as a fail event with reason bonds-full.
        lock (events)
            Assert.Contains(events, e => e is DongleFailEvent { Reason: "bonds-full", Errno: 28 });
    }

    /// <summary>
    /// Only exactly twelve hex digits parse, in either case. Eleven or thirteen digits, colon
    /// separators, a non-hex letter and null all give null.
    /// </summary>
    [Theory]
    [InlineData("C0FFEE001234", 0xC0FFEE001234UL)]
    [InlineData("c0ffee001234", 0xC0FFEE001234UL)]
    [InlineData("C0FFEE00123", null)]
    [InlineData("C0FFEE0012345", null)]
    [InlineData("C0:FF:EE:00:12:34", null)]
    [InlineData("G0FFEE001234", null)]
    [InlineData(null, null)]
    public void Address_parses_only_twelve_hex_digits(string? text, ulong? value)
    {
        DongleAddress? address = DongleAddress.TryParse(text);

        Assert.Equal(value, address?.Value);
        if (address is { } parsed)
        {
            // The lowercase input prints back in upper case, and every accepted form names the
            // same device as VaultAddress.
            Assert.Equal("C0FFEE001234", parsed.ToString());
            Assert.True(parsed.SameDevice(VaultAddress));
        }
    }
}
