namespace ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

/// <summary>
/// One device heard by the scanner, with its full unsigned address.
/// </summary>
public sealed record DonglePeer(ulong Address, string AddressType, string Name, int Rssi);
