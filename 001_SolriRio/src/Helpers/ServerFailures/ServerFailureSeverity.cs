/*
 * Two severity levels, error or warning, for server failures.
 */
namespace SolriRio.Helpers.ServerFailures
{
    public enum ServerFailureSeverity
    {
        Error,
        Warning
    }
}
