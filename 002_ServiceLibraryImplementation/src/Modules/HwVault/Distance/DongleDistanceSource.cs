namespace ServiceLibrary.Implementation.Modules.HwVault.Distance;

using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Management;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ranging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

/// <summary>
/// Adapts the ranging dongle's <c>+DIST</c> reports into the transport-neutral sample stream.
///
/// <para>It produces only <see cref="HwVaultDistanceMethod.ChannelSounding"/>. A report is the vault the
/// dongle ranges, attributed as the tap detector attributes it; a report the dongle can't attribute, or whose
/// distance the firmware gave as <c>nan</c>, gives no sample.</para>
/// </summary>
internal sealed class DongleDistanceSource : IHwVaultDistanceSource, IDisposable
{
    private readonly IDongleSessionHost _host;
    private readonly IDongleVaultStatus _vaults;
    private readonly IHwVaultManager _hwVaultManager;

    public event EventHandler<HwVaultDistanceSample>? DistanceMeasured;

    public DongleDistanceSource(IDongleSessionHost host, IDongleVaultStatus vaults, IHwVaultManager hwVaultManager)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        // Subscribed in the constructor, so samples flow at once, until Dispose unhooks it.
        _host.EventReceived += OnEventReceived;
    }

    public void Dispose() => _host.EventReceived -= OnEventReceived;

    private void OnEventReceived(object? sender, DongleEvent e)
    {
        if (e is not DongleDistanceEvent { DistanceM: double metres }
            || DongleRangingAttribution.Resolve(_host, _vaults, _hwVaultManager) is not { } vault)
            return;

        DistanceMeasured?.Invoke(this, new HwVaultDistanceSample(
            vault.VaultId, _hwVaultManager.GetSerialNumber(vault.VaultId), metres * 100.0,
            HwVaultDistanceMethod.ChannelSounding, _hwVaultManager.IsDetached(vault.VaultId)));
    }
}
