// Stands in for: 003's WinRtSmpConnector, MCUmgr's SMP service on the vault over Windows' Bluetooth GATT
// (the BluetoothPorts seam): the vault at the given address answers with its firmware's SMP image manager,
// the same one the simulated ZALNELIO key answers on USB; while it reboots, nothing answers there.
using ZALNELIO.FwUpdate;
using ZalnelioDevice;

namespace HwVaultSim;

public sealed class SimulatedVaultSmp(params SimulatedVault[] vaults) : ISmpConnector
{
    public Task<ISmpTransport> ConnectAsync(ScanOptions options, CancellationToken cancellationToken = default) =>
        vaults.FirstOrDefault(v => v.BluetoothAddress == options.DeviceAddress && v.Firmware.Online) is { } vault
            ? Task.FromResult<ISmpTransport>(new SimulatedUsb.SmpTransport(vault.Firmware, vault.Firmware.Boot))
            : throw new SmpException($"No Bluetooth LE device at {options.DeviceAddress:X12}.");
}
