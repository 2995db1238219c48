namespace SolriRio.Modules.HwVaultTaskDelivery;

/// <summary>Marks a listener that works from its constructor; resolved once at start.</summary>
public interface IHwVaultAttachedTaskDeliveryFlow
{
}
