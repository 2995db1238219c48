/*
 * Says who triggered a session switch: manual, or mobile with or without a password.
 */
namespace ServiceLibrary.Implementation.WorkstationSession.Enums
{
    enum SessionSwitchSubject
    {
        //no subject
        Manual = 1,

        //mobile
        MobilePasswordless = 2,
        MobilePasswordBased = 3,
    }
}
