/*
 * An unpair request listener that is started through one asynchronous initialization call.
 */
namespace SolriRio.Modules.HwVaultUnpair;

public interface IHwVaultUnpairRequestListener
{
    Task InitializeAsync();
}
