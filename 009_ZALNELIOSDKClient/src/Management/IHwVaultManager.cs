using ZALNELIO.SDK.Client.Device;

namespace ZALNELIO.SDK.Client.Management;

/// <summary>
/// Tracks paired vaults, connects them as discovery reports them, and owns their sessions. Every
/// id parameter takes a vault id or a Windows device id.
/// </summary>
public interface IHwVaultManager
{
    IReadOnlyList<PairedHwVault> PairedVaults { get; }

    /// <summary>Windows device ids of the vaults with an open session.</summary>
    IReadOnlyCollection<string> ConnectedVaultIds { get; }

    /// <summary>Windows device ids of the vaults released from their session whose link is kept.</summary>
    IReadOnlyCollection<string> DetachedVaultIds { get; }

    event EventHandler<HwVaultConnectedEventArgs>? ClientConnected;
    event EventHandler<HwVaultDisconnectingEventArgs>? ClientDisconnecting;
    event EventHandler<HwVaultDisconnectedEventArgs>? ClientDisconnected;
    event EventHandler? PairedVaultsChanged;
    event EventHandler<HwVaultRssiEventArgs>? RssiReceived;
    event EventHandler<HwVaultButtonGestureEventArgs>? VaultButtonGestureReceived;
    event EventHandler<HwVaultBatteryEventArgs>? VaultBatteryChanged;

    /// <summary>A vault failed to connect because its device info could not be parsed.</summary>
    event EventHandler<HwVaultUnsupportedEventArgs>? DeviceUnsupported;

    void Start();

    Task StopAsync();

    Task<ConnectResult> ConnectAsync(string id, ManualConnectRequest? request, CancellationToken cancellationToken = default);

    Task DisconnectAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Ends the vault's session: keeps its link (Detached), or drops it when <paramref name="drop"/> is set.</summary>
    Task<ReleaseOutcome> ReleaseAsync(string id, bool drop = false);

    /// <summary>Disconnects the vault and removes its pairing; false when it was not paired or the pairing stayed.</summary>
    Task<bool> UnpairAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>While suspended, discovery does not reconnect the vault.</summary>
    void SetReconnectSuspended(string id, bool suspended);

    IHwVaultDevice? TryGetConnectedDevice(string id);

    /// <summary>The serial number of a vault with a link, its session open or released (detached).</summary>
    string? GetSerialNumber(string id);

    string? GetVaultId(string id);

    bool IsDetached(string id);
}
