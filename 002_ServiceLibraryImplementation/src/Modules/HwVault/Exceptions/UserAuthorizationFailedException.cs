
namespace ServiceLibrary.Implementation.Modules.HwVault.Exceptions
{
    /// <summary>A PIN check that did not succeed.</summary>
    internal sealed class UserAuthorizationFailedException : Exception
    {
        public UserAuthorizationFailure Failure { get; }

        /// <summary>
        /// Null when the vault did not report a count, and always null for an abandoned check.
        /// </summary>
        public byte? RemainingTotalAttempts { get; }

        /// <summary>The vault is full-locked.</summary>
        public bool IsDeviceLocked => Failure == UserAuthorizationFailure.FullLocked;

        /// <summary>The vault declined.</summary>
        public UserAuthorizationFailedException(string message, UserAuthorizationFailure failure, byte? remainingTotalAttempts = null)
            : base(message)
        {
            Failure = failure;
            RemainingTotalAttempts = remainingTotalAttempts;
        }

        /// <summary>The conversation broke before the vault answered, so the failure is <see cref="UserAuthorizationFailure.Abandoned"/>.</summary>
        public UserAuthorizationFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
            // No attempt count is set here, because the vault never answered.
            Failure = UserAuthorizationFailure.Abandoned;
        }
    }
}
