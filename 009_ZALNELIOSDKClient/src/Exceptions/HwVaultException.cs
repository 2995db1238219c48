namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>Base of every exception the SDK throws.</summary>
public class HwVaultException : Exception
{
    public HwVaultException() { }

    public HwVaultException(string message) : base(message) { }

    public HwVaultException(string message, Exception innerException) : base(message, innerException) { }
}
