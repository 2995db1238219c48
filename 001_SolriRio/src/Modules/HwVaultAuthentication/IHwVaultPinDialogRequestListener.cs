namespace SolriRio.Modules.HwVaultAuthentication;

public interface IHwVaultPinDialogRequestListener
{
    /// <summary>
    /// Subscribes on the service; the service's PIN prompts reach the desktop only after this ran.
    /// </summary>
    Task InitializeAsync();
}
