/*
 * A three-level signal quality scale: Good, then Normal, then Bad.
 */
namespace SolriRio.Utils;

public enum SignalQuality
{
    Good,
    Normal,
    Bad
}
