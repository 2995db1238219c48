/*
 * Outcomes of a PIN check: success, retry, stop, or switch mode.
 */
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Tasks;

internal enum PinCheckAction
{
    Success,

    Retry,

    Stop,

    SwitchMode,
}
