using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages;
using System;
using System.Globalization;

namespace SolriRio.Common.Utils
{
    /// <summary>
    /// Helper class for creating ShowNotificationMessage objects
    /// </summary>
    public static class ShowNotificationMessageFactory
    {        
        /// <summary>
        /// Show notification window with specific caption and message for information
        /// </summary>
        /// <param name="title">Caption text</param>
        /// <param name="message">Message text</param>
        public static ShowNotificationMessage GetInformationalNotificationMessage(string title, string message, string targetUserName = null)
        {
            return Create(title, message, NotificationsTypes.Informational, targetUserName);
        }

        /// <summary>
        /// Show notification window with specific caption and message in case of error
        /// </summary>
        /// <param name="title">Caption text</param>
        /// <param name="message">Message text</param>
        public static ShowNotificationMessage GetErrorNotificationMessage(string title, string message, string targetUserName = null)
        {
            return Create(title, message, NotificationsTypes.Error, targetUserName);
        }

        /// <summary>
        /// Show notification window with specific caption and message in case of success
        /// </summary>
        /// <param name="title">Caption text</param>
        /// <param name="message">Message text</param>
        public static ShowNotificationMessage GetSuccessNotificationMessage(string title, string message, string targetUserName = null)
        {
            return Create(title, message, NotificationsTypes.Success, targetUserName);
        }

        /// <summary>
        /// Show notification window with specific caption and message in case of warning
        /// </summary>
        /// <param name="title">Caption text</param>
        /// <param name="message">Message text</param>
        public static ShowNotificationMessage GetWarningNotificationMessage(string title, string message, string targetUserName = null)
        {
            return Create(title, message, NotificationsTypes.Warning, targetUserName);
        }


        /// <summary>
        /// Stamps every notification with the local time of creation.
        /// </summary>
        private static ShowNotificationMessage Create(string title, string message, NotificationsTypes type, string targetUserName)
        {
            return new ShowNotificationMessage()
            {
                Date = GetNowTime(),
                Title = title,
                Message = message,
                Type = type,
                TargetUserName = targetUserName
            };
        }

        private static string GetNowTime()
        {
            var time = DateTime.Now;
            // Short date and long time in the current culture, separated by five spaces.
            return $"{time.ToString("d", CultureInfo.CurrentCulture)}{new string(' ', 5)}{time.ToString("T", CultureInfo.CurrentCulture)}"; ;
        }
    }
}
