namespace SolriRio.Modules.Subroutines.Messages;

/// <summary>Local request to show the main window and bring it to the front.</summary>
public sealed class ShowActivateMainWindowMessage
{
}
