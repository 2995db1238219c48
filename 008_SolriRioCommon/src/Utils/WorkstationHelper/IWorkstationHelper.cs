/*
 * Declares the contract for querying the machine's sessions, current user, domain, tenant and TPM
 * state, and for disconnecting a session.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace SolriRio.Common.Utils.WorkstationHelper
{
    public interface IWorkstationHelper
    {
        string GetSessionName(uint sessionId);
        uint GetSessionId();
        TpmState GetTpmState();
        string GetFullDomainName();
        string GetCurrentSessionName();
        string GetCurrentUserName();
        UnlockAccountType GetCurrentUserAccountType();
        IReadOnlyList<uint> GetSessionIds();
        /// <summary>
        /// Nullable result, so callers must handle the case where no console session id is
        /// returned.
        /// </summary>
        uint? GetConsoleSessionId();
        bool IsActiveSessionLocked();
        bool IsCurrentSessionLocked();
        bool IsConsoleSessionLocked();
        bool DisconnectSession(uint sessionId);
        /// <summary>
        /// The caller passes in its own logger for this call.
        /// </summary>
        string GetUserPrincipalName(ILogger logger);
        string GetTenantId();
        bool IsIntendedForCurrentUser(string targetUserName);
    }
}
