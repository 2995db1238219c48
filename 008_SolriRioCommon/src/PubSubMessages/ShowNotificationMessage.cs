using SolriRio.Common.Enums;
using System;

namespace SolriRio.Common.PubSubMessages
{
    /// <summary>
    /// Meant for object initializers. The text fields default to empty strings, but TargetUserName
    /// has no default and stays null unless set. Date is a plain string with no enforced format.
    /// </summary>
    public class ShowNotificationMessage
    {
        #region Properties

        /// <summary>
        /// The title of the notification.
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// The content shown in a notification.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// This string contains the notification creation date.
        /// </summary>
        public string Date { get; set; } = string.Empty;

        /// <summary>
        /// The notification type.
        /// </summary>
        public NotificationsTypes Type { get; set; }

        /// <summary>
        /// The target user name
        /// </summary>
        public string TargetUserName { get; set; }

        #endregion
    }
}
