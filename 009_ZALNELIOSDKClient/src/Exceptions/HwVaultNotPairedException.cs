namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>
/// Thrown when an ZALNELIO command is issued on a device that is not
/// paired with the host.
/// </summary>
public sealed class HwVaultNotPairedException : HwVaultException
{
    /// <summary>
    /// Initialises a new instance of the <see cref="HwVaultNotPairedException"/> class.
    /// </summary>
    public HwVaultNotPairedException() : base()
    {
    }

    /// <summary>
    /// Initialises a new instance of the <see cref="HwVaultNotPairedException"/> class.
    /// </summary>
    /// <param name="message">The error message</param>
    public HwVaultNotPairedException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initialises a new instance of the <see cref="HwVaultNotPairedException"/> class.
    /// </summary>
    /// <param name="message">The error message</param>
    /// <param name="innerException">The inner exception</param>
    public HwVaultNotPairedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
