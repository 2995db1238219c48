using System.Threading.Tasks;

namespace SolriRio.Common.Modules.ServiceProperties
{
    public interface IServiceProperties
    {
        /// <summary>
        /// Both flags are read-write, so any holder of the interface can change them.
        /// </summary>
        bool PLALimitReached { get; set; }
        bool TpmEnabled { get; set; }
    }

    public interface IServicePropertiesObserver
    {
        Task InitializeAsync();
    }
}
