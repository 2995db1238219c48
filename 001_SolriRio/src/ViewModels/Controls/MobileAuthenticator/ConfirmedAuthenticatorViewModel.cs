using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meta.Lib.Modules.PubSubPipe;
using SolriRio.Common.Modules.VscAuth;
using SolriRio.Common.PubSubMessages.VscAuth;

namespace SolriRio.ViewModels.Controls.MobileAuthenticator;

/// <summary>A phone provisioned for passwordless logon of this user, as the mobile-authenticator page lists it.</summary>
public sealed partial class ConfirmedAuthenticatorViewModel : ObservableObject
{
    private readonly IPubSubPipeClient _pipeClient;

    public ConfirmedAuthenticatorViewModel(ProvisionedPair pair, IPubSubPipeClient pipeClient)
    {
        ProvisionedPairId = pair.ProvisionedPairId;
        DeviceName = pair.MobileDeviceName;
        _pipeClient = pipeClient;
    }

    public string ProvisionedPairId { get; }

    public string DeviceName { get; }

    /// <summary>The last item draws no divider below it.</summary>
    [ObservableProperty]
    public partial bool IsLastItem { get; set; }

    /// <summary>The service removes the pair and its smart card, then reports the changed list.</summary>
    [RelayCommand]
    private Task Disable() => _pipeClient.PublishOnServer(new DisablePasswordlessAuthMessage(ProvisionedPairId));
}
