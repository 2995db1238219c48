namespace SolriRio.Modules.HwVaultBinding;

/// <summary>Marks a listener that works from its constructor; resolved once at start.</summary>
public interface IHwVaultBindingPromptListener
{
}
