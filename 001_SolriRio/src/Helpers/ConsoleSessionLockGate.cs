using SolriRio.Common.Utils.WorkstationHelper;

namespace SolriRio.Helpers;

public static class ConsoleSessionLockGate
{
    /// <summary>
    /// Only the session attached to the console may be locked or held; false when there is no
    /// console session.
    /// </summary>
    public static bool MayLock(IWorkstationHelper workstationHelper, int sessionId) =>
        workstationHelper.GetConsoleSessionId() is uint console && console == (uint)sessionId;
}
