/*
 * Turns a user-authorization failure category, plus an optional count of remaining total attempts,
 * into localized notification text, or null for categories that have no message.
 */
using System.Globalization;
using SolriRio.Common.Localize;
using ServiceLibrary.Implementation.Modules.HwVault.Exceptions;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow
{
    /// <summary>
    /// Maps a categorized user-authorization failure to localized notification text.
    /// </summary>
    internal static class UserAuthorizationFailureText
    {
        public static string? For(UserAuthorizationFailure failure, byte? remainingTotalAttempts)
        {
            string? resourceKey = ResourceKey(failure, remainingTotalAttempts);
            // Null from ResourceKey passes straight through, so unmapped failures produce no text.
            if (resourceKey == null)
                return null;

            // Only the _Many text takes a format argument. For example, BootLocked with 3
            // remaining selects _Many, and 3 is formatted into the translated text using the
            // current culture. The plain and _One texts are returned as they are.
            if (resourceKey == "HwVault.Pin.BootLockedWithTotal_Many")
            {
                return string.Format(CultureInfo.CurrentCulture,
                    TranslationSource.Instance[resourceKey], remainingTotalAttempts);
            }

            return TranslationSource.Instance[resourceKey];
        }

        /// <summary>
        /// The UI resource key for the failure, or <see langword="null"/> for any other failure.
        /// </summary>
        internal static string? ResourceKey(UserAuthorizationFailure failure, byte? remainingTotalAttempts)
        {
            // For BootLocked, null means no count is known and 1 gets its own key. Every other
            // value, 0 included, falls to _Many.
            return failure switch
            {
                UserAuthorizationFailure.BootLocked => remainingTotalAttempts switch
                {
                    null => "HwVault.Pin.BootLocked",
                    1 => "HwVault.Pin.BootLockedWithTotal_One",
                    _ => "HwVault.Pin.BootLockedWithTotal_Many"
                },
                UserAuthorizationFailure.FullLocked => "HwVault.Pin.FullLocked",
                UserAuthorizationFailure.NotProvisioned => "HwVault.Authorization.DeviceLocked",
                UserAuthorizationFailure.PinChangeNotCompleted => "HwVault.Pin.ChangeNotCompleted",
                _ => null
            };
        }
    }
}
