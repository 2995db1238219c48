using System.ComponentModel;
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

    /// <summary>Service properties that raise PropertyChanged when a value changes.</summary>
    public interface IObservableServiceProperties : IServiceProperties, INotifyPropertyChanged
    {
    }

    /// <summary>Publishes the service's property changes on the bus (the service side).</summary>
    public interface IServicePropertiesProvider
    {
    }

    public interface IServicePropertiesObserver
    {
        Task InitializeAsync();
    }
}
