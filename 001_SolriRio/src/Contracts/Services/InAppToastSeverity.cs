/*
 * In-app toast severities, ordered from Informational through Error.
 */
namespace SolriRio.Contracts.Services;

public enum InAppToastSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}
