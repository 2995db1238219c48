/*
 * Performs an offline certificate logon. Resolve turns an offline code into stored authentication
 * data, and Unlock then sends a logon request using only what that data holds: user, domain, PIN,
 * VSC name, reader and CSP.
 */
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Tasks
{
    internal sealed class OfflineCertificateLogonProc
    {
        private readonly OfflineAuthDataManager _offlineAuthDataManager;
        private readonly IWorkstationUnlocker _workstationUnlocker;

        public OfflineCertificateLogonProc(OfflineAuthDataManager offlineAuthDataManager,
            IWorkstationUnlocker workstationUnlocker)
        {
            _offlineAuthDataManager = offlineAuthDataManager;
            _workstationUnlocker = workstationUnlocker;
        }

        /// <summary>
        /// Any failure while parsing the code or looking up its data is replaced by
        /// InvalidAuthorizationCodeException, which discards the original exception. What GetData
        /// returns for an unknown code is passed through unchanged if it does not throw.
        /// </summary>
        public OfflineAuthData Resolve(string code)
        {
            try
            {
                var offlineAuthCode = OfflineAuthCode.Parse(code);
                return _offlineAuthDataManager.GetData(offlineAuthCode);
            }
            catch (Exception)
            {
                throw new InvalidAuthorizationCodeException();
            }
        }

        /// <summary>
        /// The PIN comes from the stored data, not from the caller, which supplies only the client
        /// id.
        /// </summary>
        public Task<LogonResultWait> Unlock(OfflineAuthData authData, string clientId)
        {
            return _workstationUnlocker.SendCertLogonRequest(authData.Username,
                authData.Domain,
                authData.Pin,
                authData.VscName,
                authData.ReaderName,
                authData.CspName,
                clientId);
        }
    }
}
