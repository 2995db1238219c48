namespace SolriRio.Modules.HwVaultWipe;

/// <summary>Marks a listener that works from its constructor; resolved once at start.</summary>
public interface IHwVaultServerWipeListener
{
}
