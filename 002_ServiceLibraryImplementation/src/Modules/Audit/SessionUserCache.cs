/*
 * Remembers the last user name other than SYSTEM seen for each session id. The constructor
 * resolves every session the helper lists, so existing sessions are cached at startup. Resolve
 * refreshes the cache whenever the helper returns a name other than SYSTEM, and falls back to the
 * cached name when it returns SYSTEM. Forget drops an entry.
 */
using System.Collections.Concurrent;
using SolriRio.Common.Utils.WorkstationHelper;

namespace ServiceLibrary.Implementation.Modules.Audit;

// Caches each Windows logon session's user so the name stays known once the session only reports SYSTEM.
internal sealed class SessionUserCache
{
    private readonly IWorkstationHelper _workstationHelper;
    private readonly ConcurrentDictionary<uint, string> _users = new();

    public SessionUserCache(IWorkstationHelper workstationHelper)
    {
        _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));

        foreach (uint sessionId in _workstationHelper.GetSessionIds())
            Resolve(sessionId);
    }

    public string Resolve(uint sessionId)
    {
        string user = _workstationHelper.GetSessionName(sessionId);
        if (user != "SYSTEM")
        {
            _users[sessionId] = user;
            return user;
        }

        if (_users.TryGetValue(sessionId, out string? cachedUser))
            return cachedUser;

        // When nothing is cached for the session, the SYSTEM answer itself is returned.
        return user;
    }

    public void Forget(uint sessionId) => _users.TryRemove(sessionId, out _);
}
