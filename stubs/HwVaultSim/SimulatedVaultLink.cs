// Stand-in for the Bluetooth side of the SDK: the link to a vault (IHwVaultConnection, made by an
// IHwVaultConnectionFactory) with its control plane (IControlTransport), and the watcher that reports
// paired vaults (IHwVaultWatcher). Each reaches the SimulatedVaults it was given, by Bluetooth address.
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Connection;
using ZALNELIO.SDK.Client.Control;
using ZALNELIO.SDK.Client.DeviceStatus;
using ZALNELIO.SDK.Client.Discovery;

namespace HwVaultSim;

public sealed class SimulatedVaultConnectionFactory(params SimulatedVault[] vaults) : IHwVaultConnectionFactory
{
    /// <summary>The vaults its links reach.</summary>
    public IReadOnlyList<SimulatedVault> Vaults => vaults;

    public IHwVaultConnection CreateConnection() => new SimulatedVaultConnection(vaults);
}

public sealed class SimulatedVaultConnection(IReadOnlyList<SimulatedVault> vaults) : IHwVaultConnection, IControlTransport
{
    private SimulatedVault? _vault;

    public bool IsConnected => _vault is not null;

    public event EventHandler? ConnectionLost;
    public event EventHandler<int>? RssiReceived;
    public event EventHandler<PowerState>? PowerStateReceived;
    public event EventHandler<ButtonGesture>? ButtonGestureReceived;

    public Task<IControlTransport> ConnectAsync(ulong bluetoothAddress, CancellationToken cancellationToken = default)
    {
        _vault = vaults.FirstOrDefault(v => v.BluetoothAddress == bluetoothAddress)
            ?? throw new TimeoutException($"No vault answers at {bluetoothAddress:X12}.");
        _vault.Rssi += OnRssi;
        _vault.Power += OnPower;
        _vault.Gesture += OnGesture;
        _vault.LinkDropped += OnLinkDropped;
        return Task.FromResult<IControlTransport>(this);
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Detach();
        return Task.CompletedTask;
    }

    public Task<ControlReply> SendAsync(byte cmd, byte[] payload, CancellationToken cancellationToken = default) =>
        Task.FromResult(new ControlReply(ZALNELIO.SDK.Client.Protocol.Hk5StatusCode.Ok, Vault.Handle(cmd, payload)));

    public Task<ControlReply> SendAsync(byte cmd, byte[] payload, ControlTimeouts timeouts, CancellationToken cancellationToken = default) =>
        SendAsync(cmd, payload, cancellationToken);

    public Task<byte[]> SendServerCommandAsync(byte[] pdu, ControlTimeouts timeouts, CancellationToken cancellationToken = default) =>
        Task.FromResult(Vault.HandleServerCommand(pdu));

    public ValueTask DisposeAsync()
    {
        Detach();
        return ValueTask.CompletedTask;
    }

    private SimulatedVault Vault => _vault ?? throw new InvalidOperationException("The link is down.");

    private void OnRssi(object? sender, int dbm) => RssiReceived?.Invoke(this, dbm);
    private void OnPower(object? sender, PowerState state) => PowerStateReceived?.Invoke(this, state);
    private void OnGesture(object? sender, ButtonGesture gesture) => ButtonGestureReceived?.Invoke(this, gesture);

    private void OnLinkDropped(object? sender, EventArgs e)
    {
        Detach();
        ConnectionLost?.Invoke(this, EventArgs.Empty);
    }

    private void Detach()
    {
        if (_vault is not { } vault)
            return;
        _vault = null;
        vault.EndSession();
        vault.Rssi -= OnRssi;
        vault.Power -= OnPower;
        vault.Gesture -= OnGesture;
        vault.LinkDropped -= OnLinkDropped;
    }
}

/// <summary>Reports every given vault as paired and in range once started.</summary>
public sealed class SimulatedVaultWatcher(params SimulatedVault[] vaults) : IHwVaultWatcher
{
    public event EventHandler<HwVaultAvailabilityChangedEventArgs>? AvailabilityChanged;
    public event EventHandler? InitialEnumerationCompleted;

    public void Start()
    {
        foreach (SimulatedVault vault in vaults)
        {
            AvailabilityChanged?.Invoke(this, new HwVaultAvailabilityChangedEventArgs
            {
                WindowsDeviceId = $@"BTHLEDevice\{vault.BluetoothAddress:X12}",
                BluetoothAddress = vault.BluetoothAddress,
                DeviceName = vault.Name,
                IsAvailable = true,
            });
        }
        InitialEnumerationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public void Stop() { }

    public void Dispose() { }
}
