namespace SolriRio.Modules.HwVaultAuthentication;

/// <summary>
/// Raised when a vault call needs the user to authenticate again: the PIN session ended, or the
/// vault requires a PIN change.
/// </summary>
public sealed class HwVaultAuthenticationRequiredException : Exception
{
    public bool PinChangeRequired { get; }

    public HwVaultAuthenticationRequiredException(bool pinChangeRequired = false)
        : base(pinChangeRequired ? "The vault requires a PIN change." : "The vault's PIN session ended.")
    {
        PinChangeRequired = pinChangeRequired;
    }
}
