/*
 * Performs an online certificate logon in two steps that callers run in order. Resolve finds the
 * stored pairing for a device, user and domain. Unlock then passes that pairing's VSC name, reader
 * and CSP, with the PIN supplied, to the workstation unlocker.
 */
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using ServiceLibrary.Implementation.Settings;
using SolriRio.Common.Settings;
using System.Linq;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.VscAuth.Tasks
{
    internal sealed class CertificateLogonProc
    {
        private readonly ISettingsManager<PasswordlessAuthSettings> _plaSettingsManager;
        private readonly IWorkstationUnlocker _workstationUnlocker;

        public CertificateLogonProc(ISettingsManager<PasswordlessAuthSettings> plaSettingsManager,
            IWorkstationUnlocker workstationUnlocker)
        {
            _plaSettingsManager = plaSettingsManager;
            _workstationUnlocker = workstationUnlocker;
        }

        /// <summary>
        /// Uses exact, case-sensitive string comparison on all three fields. Returns the first
        /// match if there are duplicates, or null if none match, so callers must check before
        /// calling Unlock.
        /// </summary>
        public PasswordlessAuthPairSettings Resolve(string mobileDeviceId, string username, string domain)
        {
            return _plaSettingsManager.Settings.PasswordlessAuthPairSettings
                .FirstOrDefault(p => p.MobileDeviceId == mobileDeviceId
                    && p.UserName == username
                    && p.DomainName == domain);
        }

        /// <summary>
        /// Dereferences the pair without a null check, so a null from Resolve must not be passed
        /// here. The reader name is derived from the pair's VSC instance id.
        /// </summary>
        public Task<LogonResultWait> Unlock(PasswordlessAuthPairSettings pair, string pin, string clientId)
        {
            return _workstationUnlocker.SendCertLogonRequest(pair.UserName, pair.DomainName, pin, pair.VscName, ReaderName.FromVscInstanceId(pair.VscInstanceId), pair.CspName, clientId);
        }
    }
}
