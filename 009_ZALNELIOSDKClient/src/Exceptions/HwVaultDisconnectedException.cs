namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>The link to the device is gone.</summary>
public sealed class HwVaultDisconnectedException(string message) : HwVaultException(message);
