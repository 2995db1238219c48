namespace ServiceLibrary.Implementation.Modules.ClientUi
{
    /// <summary>A PIN answered on a channel; a null Pin cancels the prompt, OldPin comes with a current-and-new prompt.</summary>
    internal sealed record ClientUiPinReceivedEventArgs(string HwVaultId, string? Pin, string? OldPin);

    internal sealed record ClientUiPasswordReceivedEventArgs(string HwVaultId, string Password);

    internal sealed record ClientUiAccountSelectedEventArgs(string AccountId);

    internal sealed record ClientUiPinChangeAnswer(string CurrentPin, string NewPin);
}
