using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// JSON-serializable value type for inter-process communication (PubSub).
    /// Carries the connection and business-state projection of a HW Vault tracked by the engine.
    /// </summary>
    public sealed record HwVaultDeviceDto
    {
        /// <summary>
        /// Stable Windows device id (Bluetooth LE device id string).
        /// </summary>
        public required string DeviceId { get; init; }

        /// <summary>
        /// Human-readable device name as advertised or returned by the device itself.
        /// </summary>
        public string? DeviceName { get; init; }

        /// <summary>
        /// Unique hardware identifier reported by the device. May be empty until the device finishes pairing.
        /// </summary>
        public string? Id { get; init; }

        /// <summary>
        /// True when the underlying BLE link is currently established.
        /// </summary>
        public bool IsConnected { get; init; }

        /// <summary>
        /// True when the PC ↔ device secure channel is currently authenticated, false when it
        /// is known not to be, null when the state is unknown or not tracked.
        /// </summary>
        public bool? IsAuthenticated { get; init; }

        /// <summary>
        /// Business state of the HW Vault.
        /// </summary>
        public HwVaultAuthStateDto AuthState { get; init; }

        /// <summary>
        /// True once the device has completed its main workflow.
        /// </summary>
        public bool IsMainWorkflowFinished { get; init; }

        /// <summary>
        /// True when the device was connected but answered its status reads with an error
        /// status — it is not paired to this PC.
        /// </summary>
        public bool IsStatusRejected { get; init; }

        /// <summary>
        /// Whether this PC may use the device, from the incompatible-device list synced from the server.
        /// </summary>
        public HwVaultIncompatibilityDto Incompatibility { get; init; }

        /// <summary>
        /// True when the bond with the device has been lost.
        /// </summary>
        public bool IsBondLost { get; init; }

        /// <summary>
        /// True when the engine has released the link to the device.
        /// </summary>
        public bool IsDetached { get; init; }

        /// <summary>
        /// The failure currently held for the device.
        /// </summary>
        public HwVaultHeldFailureDto HeldFailure { get; init; }

        /// <summary>
        /// True when the device is known from a stored pairing record.
        /// </summary>
        public bool IsFromPairingRecord { get; init; }

        /// <summary>
        /// Whether the main workflow is running, or null when unknown.
        /// </summary>
        public bool? IsMainWorkflowRunning { get; init; }

        /// <summary>Hardware serial number reported by the device, or null until the device
        /// finishes pairing.</summary>
        public string? SerialNumber { get; init; }

        /// <summary>
        /// Version of the firmware currently installed on the HW Vault. Null until it is known.
        /// </summary>
        public string? FirmwareVersion { get; init; }

        /// <summary>
        /// The device's own clock at the last time sync, null until one happens.
        /// </summary>
        public DateTimeOffset? DeviceTimeUtc { get; init; }

        /// <summary>
        /// PIN attempts left on the device. Null until known.
        /// </summary>
        public byte? RemainingPinAttemptsTotal { get; init; }

        /// <summary>
        /// Current minimum PIN length; null until known.
        /// </summary>
        public byte? PinMinLength { get; init; }

        /// <summary>
        /// Device owner name. Null until known.
        /// </summary>
        public string? OwnerName { get; init; }

        /// <summary>
        /// Device owner e-mail. Null until known.
        /// </summary>
        public string? OwnerEmail { get; init; }

        /// <summary>
        /// Firmware version offered on the server for this device. Null when none is offered.
        /// </summary>
        public string? AvailableFirmwareVersion { get; init; }

        /// <summary>
        /// Server firmware id of the offered version.
        /// </summary>
        public string? AvailableFirmwareId { get; init; }

        /// <summary>
        /// Last battery reading from the device. Null until the device has reported one.
        /// </summary>
        public HwVaultBatteryDto? Battery { get; init; }
    }

    /// <summary>
    /// Published by the engine when a HW Vault device has finished its main flow.
    /// </summary>
    public sealed class HwVaultDeviceFinishedMainFlowMessage
    {
        /// <summary>
        /// Stores the dto as given without a null check. HwVaultDeviceDto is a record, so it
        /// compares by value: two snapshots with equal members are equal, and a changed copy is
        /// made with a with-expression rather than by mutation, since all members are init-only.
        /// </summary>
        public HwVaultDeviceFinishedMainFlowMessage(HwVaultDeviceDto device)
        {
            Device = device;
        }

        /// <summary>
        /// The device that has finished its main flow.
        /// </summary>
        public HwVaultDeviceDto Device { get; }
    }

    /// <summary>
    /// Event name: <c>HwVault.DevicesCollectionChanged</c>. Carries <see cref="HwVaultDeviceDto"/>
    /// instances. Published by the engine when the set of devices it tracks has changed.
    /// </summary>
    public sealed class HwVaultDevicesCollectionChangedMessage
    {
        /// <summary>
        /// Devices is the full tracked set, not a delta, and an empty array means nothing is
        /// tracked. The array is stored by reference, so later writes to it by the publisher show
        /// through this message; publish a fresh array each time.
        /// </summary>
        public HwVaultDevicesCollectionChangedMessage(HwVaultDeviceDto[] devices)
        {
            Devices = devices;
        }

        /// <summary>
        /// The full set of devices the engine currently tracks.
        /// </summary>
        public HwVaultDeviceDto[] Devices { get; }
    }
}
