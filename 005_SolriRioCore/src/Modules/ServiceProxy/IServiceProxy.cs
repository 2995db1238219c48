/*
 * Declares a contract exposing a connection flag and asynchronous initialization.
 */
using System.Threading.Tasks;

namespace SolriRio.Core.Modules.ServiceProxy
{
    public interface IServiceProxy
    {
        bool IsConnected { get; }
        Task InitializeAsync();
    }
}
