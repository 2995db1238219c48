/*
 * Produces an IHwVaultConnection synchronously from a single factory method.
 */
namespace ZALNELIO.SDK.Client.Connection;

public interface IHwVaultConnectionFactory
{
    public IHwVaultConnection CreateConnection();
}
