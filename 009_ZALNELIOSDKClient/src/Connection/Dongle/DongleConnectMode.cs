/*
 * Selects whether a dongle session connects or only attaches.
 */
namespace ZALNELIO.SDK.Client.Connection.Dongle;

public enum DongleConnectMode
{
    Connect,
    AttachOnly
}
