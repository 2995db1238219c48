/*
 * Contract for a notification service that exposes its notification list as read-only and accepts
 * plain or action-bearing notifications, each tagged with the calling file and member.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SolriRio.Contracts.Services
{
    public interface INotificationsService
    {
        ReadOnlyObservableCollection<Models.NotificationModel> Notifications { get; }

        Task InitializeAsync();

        /// <summary>
        /// Callers should leave the last two parameters unset so the compiler fills in their own
        /// source file path and member name.
        /// </summary>
        void Notify(
            string message,
            string title,
            Common.Enums.NotificationsTypes type,
            [CallerFilePath] string callerFilePath = "",
            [CallerMemberName] string callerMemberName = "");

        /// <summary>
        /// Same as Notify, plus an action's content and arguments strings.
        /// </summary>
        void NotifyWithAction(
            string message,
            string title,
            Common.Enums.NotificationsTypes type,
            string actionContent,
            string actionArguments,
            [CallerFilePath] string callerFilePath = "",
            [CallerMemberName] string callerMemberName = "");

        void ResetNewNotificationsCount();
    }
}
