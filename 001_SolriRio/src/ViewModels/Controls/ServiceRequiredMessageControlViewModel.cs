using CommunityToolkit.Mvvm.ComponentModel;
using Meta.Lib.Modules.PubSubPipe;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.ServiceProxy;
using SolriRio.Core.Modules.ServiceProxy.Messages;

namespace SolriRio.ViewModels.Controls
{
    /// <summary>
    /// Whether the desktop is connected to the service; the pages show their content only while it is.
    /// </summary>
    public sealed partial class ServiceRequiredMessageControlViewModel : ObservableObject
    {
        [ObservableProperty]
        public partial bool IsServiceConnected { get; private set; }

        public ServiceRequiredMessageControlViewModel(IServiceProxy serviceProxy, IPubSubPipeClient pipeClient, IUiDispatcher uiDispatcher)
        {
            ArgumentNullException.ThrowIfNull(serviceProxy);
            ArgumentNullException.ThrowIfNull(pipeClient);
            ArgumentNullException.ThrowIfNull(uiDispatcher);

            // The channel publishes each connection and loss on the local bus; the proxy gives the state before the first one.
            pipeClient.MetaPubSub.Subscribe<ConnectionServiceChangedMessage>(message =>
            {
                uiDispatcher.Run(() => IsServiceConnected = message.IsConnected);
                return Task.CompletedTask;
            });
            IsServiceConnected = serviceProxy.IsConnected;
        }
    }
}
