/*
 * Four notification severities, with Success as the default zero value.
 */
namespace SolriRio.Common.Enums
{
    public enum NotificationsTypes
    {
        Success,
        Warning,
        Error,
        Informational
    }
}
