/*
 * Holds whether a mobile unlock was passwordless, as stored by SessionUnlockMethodMonitor.
 */
namespace ServiceLibrary.Implementation.WorkstationSession
{
    class WorkstationUnlockByPhoneResult
    {
        public bool IsPasswordless { get; set; }
    }
}
