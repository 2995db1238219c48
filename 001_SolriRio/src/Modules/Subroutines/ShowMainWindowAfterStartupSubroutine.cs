using Meta.Lib.Modules.PubSubPipe;
using SolriRio.Modules.Subroutines.Messages;

namespace SolriRio.Modules.Subroutines;

/// <summary>
/// Shows the main window once the app has started; resolving it is running it (startup arguments
/// without <c>--no-window</c>).
/// </summary>
internal sealed class ShowMainWindowAfterStartupSubroutine
{
    public ShowMainWindowAfterStartupSubroutine(IPubSubPipeClient pipeClient)
    {
        _ = pipeClient.MetaPubSub.Publish(new ShowActivateMainWindowMessage());
    }
}
