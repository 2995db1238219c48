/*
 * Supplies a new connection session each time one is requested.
 */
namespace Valvavan.SDK.ZALNELIO
{
    public interface IBleKeyConnectionSessionFactory
    {
        IBleKeyConnectionSession CreateSession();
    }
}
