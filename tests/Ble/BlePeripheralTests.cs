/*
 * Drives BlePeripheral against PhoneBleManager, a simulation of connected phones, with a Processor
 * stub that records each incoming command. The stub answers with the command's code and a one-byte
 * payload length. The tests cover routing a command to the processor, notifying its answer back,
 * the can-logon broadcast and heartbeats, handing the manager over to a new peripheral after
 * disposal, and the framing of short frames and outgoing commands. StartAsync gives each test a
 * peripheral that is initialized and advertising.
 */
using System.Text;
using BlePhone;
using Microsoft.Extensions.Logging.Abstractions;
using Valvavan.BLE.Common;
using Valvavan.BLE.Common.Commands;
using Valvavan.BLE.Windows.Peripheral;
using Valvavan.BLE.Windows.Peripheral.Commands;
using Valvavan.BLE.Windows.Peripheral.Interface;

namespace Security.Tests.Ble;

public class BlePeripheralTests
{
    private sealed class Processor : IBleCommandProcessor
    {
        /// <summary>
        /// Every call in arrival order, with the device it came from.
        /// </summary>
        public readonly List<(string DeviceId, BleIncomingCommand Command)> Seen = new();

        // Answers with the command's code and the payload's length.
        public Task<BleOutgoingCommand?> ProcessCommandAsync(string deviceId, BleIncomingCommand command)
        {
            Seen.Add((deviceId, command));
            // The cast keeps only the low byte of the length. For example, "Pixel\0alice\0secret"
            // is 18 bytes, so the answer payload is {18}.
            return Task.FromResult<BleOutgoingCommand?>(new BleOutgoingCommand(command.CommandCode, new[] { (byte)command.Payload.Length }, false));
        }
    }

    private static async Task<(PhoneBleManager Phones, BlePeripheral Peripheral, Processor Processor)> StartAsync()
    {
        var phones = new PhoneBleManager();
        var processor = new Processor();
        var peripheral = new BlePeripheral(phones, processor, NullLogger.Instance);
        // Initialization comes before StartAdvertising.
        await peripheral.InitializeAsync(Guid.NewGuid());
        peripheral.StartAdvertising();
        return (phones, peripheral, processor);
    }

    [Fact]
    public async Task A_phone_command_reaches_the_processor_and_its_answer_is_notified_back()
    {
        var (phones, peripheral, processor) = await StartAsync();
        await peripheral.InitializeAsync(Guid.NewGuid()); // a repeated initialization must not double the handler
        var connected = new List<string>();
        // The handler is attached after the second initialization, yet exactly one connect event
        // is expected.
        peripheral.DeviceConnected += (_, d) => connected.Add(d.DeviceId);

        phones.Connect("phone-1");
        // The strings arrive joined by NUL bytes, as the payload assertion shows.
        phones.WriteCommand("phone-1", 0x01, true, "Pixel", "alice", "secret");

        Assert.Equal(new[] { "phone-1" }, connected);
        var (deviceId, command) = Assert.Single(processor.Seen);
        Assert.Equal(("phone-1", (byte)1, true), (deviceId, command.CommandCode, command.IsResponseExpected));
        Assert.Equal("Pixel\0alice\0secret", Encoding.UTF8.GetString(command.Payload));
        // Exactly one notification, even though the peripheral was initialized twice.
        var answer = Assert.Single(phones.TakeNotifications("phone-1"));
        Assert.Equal((byte)1, answer.CommandCode);
        Assert.Equal(new byte[] { 18 }, answer.Payload);
    }

    [Fact]
    public async Task Can_logon_reaches_every_phone_and_heartbeats_only_connected_ones()
    {
        var (phones, peripheral, _) = await StartAsync();
        phones.Connect("phone-1");
        phones.Connect("phone-2");
        int countAtDisconnect = -1;
        // Captures the connected count while DeviceDisconnected runs; the expected 1 means phone-1
        // has already been removed at that point.
        peripheral.DeviceDisconnected += (_, d) => countAtDisconnect = peripheral.ConnectedDevices.Count;

        // The value is readable from each phone and is also notified to every phone with code 101
        // and payload {1}.
        peripheral.BroadcastCanLogon(1);
        Assert.Equal(1, phones.ReadCanLogon("phone-2"));
        foreach (var phone in new[] { "phone-1", "phone-2" })
        {
            var status = Assert.Single(phones.TakeNotifications(phone));
            Assert.Equal((byte)101, status.CommandCode);
            Assert.Equal(new byte[] { 1 }, status.Payload);
        }

        // "PHONE-1" reaches "phone-1", so device ids are matched without regard to case.
        Assert.True(await peripheral.SendHeartbeatAsync("PHONE-1"));
        Assert.Equal(new byte[] { 1 }, Assert.Single(phones.TakeNotifications("phone-1")).Payload);

        phones.Disconnect("phone-1");
        Assert.Equal(1, countAtDisconnect);
        // A heartbeat to a device that has disconnected returns false.
        Assert.False(await peripheral.SendHeartbeatAsync("phone-1"));
    }

    [Fact]
    public async Task A_disposed_peripheral_releases_the_manager_and_a_new_one_takes_over()
    {
        var (phones, old, _) = await StartAsync();
        phones.Connect("phone-1");
        // After disposal the peripheral has no devices and no advertised id, and the manager
        // refuses connects until another peripheral advertises.
        old.Dispose();
        Assert.Empty(old.ConnectedDevices);
        Assert.Null(phones.AdvertisedWorkstationId);
        Assert.Throws<InvalidOperationException>(() => phones.Connect("phone-1"));

        var processor = new Processor();
        var renewed = new BlePeripheral(phones, processor, NullLogger.Instance);
        int oldConnects = 0;
        // Counts any event that still reaches the disposed peripheral; zero is expected.
        old.DeviceConnected += (_, _) => oldConnects++;
        await renewed.InitializeAsync(Guid.NewGuid());
        renewed.StartAdvertising();
        phones.Connect("phone-1");
        phones.WriteCommand("phone-1", 0x04, false);

        Assert.Equal(0, oldConnects);
        Assert.Single(renewed.ConnectedDevices);
        Assert.Equal((byte)4, Assert.Single(processor.Seen).Command.CommandCode);
    }

    [Fact]
    public async Task Frames_shorter_than_the_header_are_dropped_and_outgoing_commands_decode_back()
    {
        var (phones, _, processor) = await StartAsync();
        phones.Connect("phone-1");
        // A one-byte frame is shorter than the header and dropped. The two-byte frame {0x04, 0} is
        // accepted with an empty payload.
        phones.Write("phone-1", new byte[] { 0x04 });
        phones.Write("phone-1", new byte[] { 0x04, 0 });
        Assert.Empty(Assert.Single(processor.Seen).Command.Payload);

        // Round-trips an outgoing command through its bytes and back through the incoming parser.
        static BleIncomingMessage Decode(BleOutgoingCommand command) => BleIncomingMessage.FromBytes(command.ToBytes())!;
        Assert.Equal("bye", new DisconnectRequestCommand(Decode(new DisconnectRequestCommand("bye"))).Reason);
        // A request without a reason decodes back to null, not to an empty string.
        Assert.Null(new DisconnectRequestCommand(Decode(new DisconnectRequestCommand())).Reason);
        // A negative RSSI survives the round trip.
        Assert.Equal(-67, new RssiUpdateCommand(Decode(new RssiUpdateCommand(-67))).Rssi);
        // The encoding is the code byte (103), a zero byte, then the UTF-8 reason.
        Assert.Equal(new byte[] { 103, 0, (byte)'b', (byte)'y', (byte)'e' }, new DisconnectRequestCommand("bye").ToBytes());
    }
}
