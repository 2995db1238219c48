using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace ZALNELIO.SDK.Client.Adapters;

public interface IGattSessionAdapter : IDisposable
{
    /// <summary>When <c>true</c>, the session asks the system to keep the link open until
    /// <see cref="IDisposable.Dispose"/>.</summary>
    bool MaintainConnection { get; set; }

    /// <summary>
    /// Reports Closed once the session is disposed.
    /// </summary>
    GattSessionStatus SessionStatus { get; }

    event TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs>? SessionStatusChanged;

    /// <summary>The link's maximum PDU size, in bytes; 23 when no session is held.</summary>
    ushort MaxPduSize { get; }
}

/// <summary>Opens a <see cref="GattSession"/> for a Bluetooth device id.</summary>
public interface IGattSessionFactory
{
    /// <summary>
    /// Returns null when no session can be opened for the device id.
    /// </summary>
    Task<IGattSessionAdapter?> FromDeviceIdAsync(
        BluetoothDeviceId deviceId,
        CancellationToken cancellationToken = default
    );
}
