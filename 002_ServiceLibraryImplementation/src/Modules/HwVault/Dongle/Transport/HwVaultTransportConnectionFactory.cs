/*
 * Delegates each CreateConnection call to the dongle or the Windows connection factory, reading
 * the shared transport selection at call time so the choice follows whatever transport is selected
 * at that moment.
 */
using ZALNELIO.SDK.Client.Connection;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;

/// <summary>Routes bundle transport connections through the selected HwVault transport.</summary>
internal sealed class HwVaultTransportConnectionFactory : IHwVaultConnectionFactory
{
    private readonly IHwVaultTransportSelection _selection;
    private readonly IHwVaultConnectionFactory _windows;
    private readonly IHwVaultConnectionFactory _dongle;

    public HwVaultTransportConnectionFactory(
        IHwVaultTransportSelection selection,
        IHwVaultConnectionFactory windows,
        IHwVaultConnectionFactory dongle)
    {
        _selection = selection;
        _windows = windows;
        _dongle = dongle;
    }

    public IHwVaultConnection CreateConnection()
    {
        // Any value other than Dongle, WindowsBluetooth included, routes to the Windows factory.
        return (_selection.Current == HwVaultTransport.Dongle ? _dongle : _windows).CreateConnection();
    }
}
