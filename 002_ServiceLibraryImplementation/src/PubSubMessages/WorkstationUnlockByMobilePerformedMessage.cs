/*
 * An immutable message holding one flag, IsPasswordless, which is fixed by its constructor.
 */
namespace ServiceLibrary.Implementation.PubSubMessages
{
    internal class WorkstationUnlockByMobilePerformedMessage
    {
        public WorkstationUnlockByMobilePerformedMessage(bool isPasswordless)
        {
            IsPasswordless = isPasswordless;
        }
        public bool IsPasswordless { get; }
    }
}
