/*
 * Exposes the server address that other components send their requests to.
 */
namespace ServiceLibrary.Implementation.ServerCommunication
{
    public interface IServerAddressProvider
    {
        public string Address { get; }
    }
}
