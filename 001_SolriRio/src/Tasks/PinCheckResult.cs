using SolriRio.Common.PubSubMessages.ClientUi;

namespace SolriRio.Tasks;

/// <summary>
/// The answer of a PIN check to the dialog: close with the entry (Success), close without it
/// (Stop), stay open with a message (Retry), or stay open in another mode (SwitchTo).
/// </summary>
internal sealed class PinCheckResult
{
    public static PinCheckResult Success { get; } = new(PinCheckAction.Success);

    public static PinCheckResult Stop { get; } = new(PinCheckAction.Stop);

    private PinCheckResult(PinCheckAction action)
    {
        Action = action;
    }

    public PinCheckAction Action { get; }

    /// <summary>The text shown in the dialog on Retry.</summary>
    public string Message { get; private init; } = string.Empty;

    public HwVaultPinDialogMode Mode { get; private init; }

    public int MinimumPinLength { get; private init; }

    public static PinCheckResult Retry(string message) => new(PinCheckAction.Retry) { Message = message ?? string.Empty };

    public static PinCheckResult SwitchTo(HwVaultPinDialogMode mode, int minimumPinLength)
        => new(PinCheckAction.SwitchMode) { Mode = mode, MinimumPinLength = minimumPinLength };
}
