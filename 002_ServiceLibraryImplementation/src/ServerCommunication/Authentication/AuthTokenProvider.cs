/*
 * Obtains and keeps a JWT for a server address by signing a server challenge with the workstation
 * certificate's private key. UpdateAuthorization registers the workstation with the public
 * certificate, fetches a challenge and signs it. RefreshToken then trades the challenge and
 * signature for a token and arms a one-shot timer at half the token's remaining lifetime; when the
 * timer fires, the whole sequence repeats with the last address used. GetToken returns the cached
 * token or renews it, Revoke discards it, and StopRefreshTimer only pauses renewal. The timer
 * raises Elapsed on a thread-pool thread, so the cached token and address are read and written
 * from more than one thread.
 */
using SolriRio.Common.Workstation;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using ServiceLibrary.Implementation.Utils;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace ServiceLibrary.Implementation.ServerCommunication.Authentication
{
    /// <summary>
    /// This class is responsible for proving JWT authentication token for the
    /// connection to the current web service.
    /// </summary>
    internal class AuthTokenProvider : IAuthTokenProvider
    {
        readonly ILogger<AuthTokenProvider> _log;
        readonly IWebApiClient _apiRequests;
        readonly IAuthCertificateProvider _certificateProvider;
        readonly IWorkstationInfoProvider _workstationInfoProvider;
        /// <summary>
        /// A one-shot timer, since AutoReset is false; it is armed again after each refresh rather
        /// than firing at a fixed rate.
        /// </summary>
        readonly System.Timers.Timer _tokenRefreshTimer = new System.Timers.Timer();
        
        /// <summary>
        /// Null until the first successful refresh and again after Revoke; GetToken renews whenever
        /// it is null or expired.
        /// </summary>
        JwtSecurityToken _jwtSecurityToken;
        /// <summary>
        /// The last address passed to UpdateAuthorization, which the timer callback reuses.
        /// </summary>
        string _address = string.Empty;

        public AuthTokenProvider(IWebApiClient apiRequests, 
            IAuthCertificateProvider certificateProvider,
            IWorkstationInfoProvider workstationInfoProvider,
            ILogger<AuthTokenProvider> log)
        {
            _log = log;
            _apiRequests = apiRequests;
            _certificateProvider = certificateProvider;
            _workstationInfoProvider = workstationInfoProvider;

            _tokenRefreshTimer.Elapsed += TokenRefreshTimer_Elapsed;
            _tokenRefreshTimer.AutoReset = false;
        }

        /// <summary>
        /// The steps run in order because each needs the one before: registration, challenge,
        /// signature, then token. Any failure except a not-approved workstation is logged and
        /// swallowed, and the cached token is replaced only when a new one is read.
        /// </summary>
        public async Task UpdateAuthorization(string address)
        {
            _address = address;

            var privateCert = _certificateProvider.GetAuthenticationCertificate();
            // X509ContentType.Cert exports only the public certificate; the private key stays
            // local for signing.
            string exportedCert = Convert.ToBase64String(privateCert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
            _log.LogInformation("Public certificate was exported successfully");

            _log.LogInformation("Collecting local workstation information");

            try
            {
                var workstationSignUpRequest = new WorkstationSignUpRequest
                {
                    Id = _workstationInfoProvider.WorkstationId,
                    AppVersion = _workstationInfoProvider.AppVersion,
                    MachineName = _workstationInfoProvider.MachineName,
                    Domain = _workstationInfoProvider.Domain,
                    OsName = _workstationInfoProvider.OsName,
                    Certificate = exportedCert
                };
                
                _log.LogInformation("Registering workstation on server");
                await _apiRequests.RegisterWorkstationRequest(address, workstationSignUpRequest);
                _log.LogInformation("Workstation successfully registered on server");

                string challenge = await _apiRequests.GetChallengeRequest(address);
                _log.LogInformation("Challenge phrase received from server");

                // The challenge is signed as UTF-8 bytes, and the same text goes back with the
                // signature in RefreshToken.
                var signature = CertificateUtils.SignData(privateCert, Encoding.UTF8.GetBytes(challenge));
                _log.LogInformation("Signature was created successfully");

                await RefreshToken(address, challenge, signature);
            }
            catch (ServerActionException ex) when (ex.ErrorCode == "workstation_not_approved")
            {
                // Re-throw this exception, so the caller knows the workstation was not approved on server.
                throw;
            }
            catch(Exception ex)
            {
                _log.LogError(ex, "Exception while updating SignalR authorization");
            }
        }

        /// <summary>
        /// ValidTo is compared in UTC, and a missing or expired token triggers the full
        /// UpdateAuthorization sequence. If that renewal fails, the previous token, expired or
        /// null, is returned.
        /// </summary>
        public async Task<string> GetToken(string address)
        {
            if (_jwtSecurityToken == null || _jwtSecurityToken.ValidTo < DateTime.UtcNow)
            {
                // Token missing or expired — fetch a new one
                await UpdateAuthorization(address);
            }
            else
            {
                // Token is valid — restart refresh timer if it was stopped
                RestartRefreshTimerIfNeeded();
            }

            _log.LogInformation("Returning JWT token");
            return _jwtSecurityToken?.RawData;
        }

        async Task RefreshToken(string address, string challenge, byte[] signature)
        {
            _log.LogInformation("Token refresh request");

            var request = new WorkstationJwtRequest
            {
                Id = _workstationInfoProvider.WorkstationId,
                Challenge = challenge,
                Signature = Convert.ToBase64String(signature),
                Info = new WorkstationInfoRequest
                {
                    AppVersion = _workstationInfoProvider.AppVersion,
                    MachineName = _workstationInfoProvider.MachineName,
                    Domain = _workstationInfoProvider.Domain,
                    OsName = _workstationInfoProvider.OsName
                }
            };

            var jwtStr = await _apiRequests.GetTokenRequest(address, request);
            
            var handler = new JwtSecurityTokenHandler();
            // The token is parsed only to read its expiry time, ValidTo.
            _jwtSecurityToken = handler.ReadJwtToken(jwtStr);
            _log.LogInformation("Token refreshed");

            var dueTime = _jwtSecurityToken.ValidTo - DateTime.UtcNow;
            // Renewal happens at half the remaining lifetime, so a token valid for 60 minutes
            // schedules renewal after 30. An already expired token gives a non-positive interval,
            // which the Interval setter rejects with an exception that UpdateAuthorization catches
            // and logs.
            _tokenRefreshTimer.Interval = dueTime.TotalMilliseconds / 2;
            _tokenRefreshTimer.Start();
        }

        /// <summary>
        /// An async void handler cannot pass exceptions to a caller, so every exception, including
        /// the rethrown not-approved one, is caught and logged here to keep it off the thread pool.
        /// </summary>
        async void TokenRefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _log.LogInformation("Token refresh timer elapsed");
                await UpdateAuthorization(_address);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Exception while updating SignalR authorization after previous token expiration");
            }
        }

        public void Revoke()
        {
            _log.LogInformation("Token revoke request");
            // Clearing the token forces the next GetToken to run the whole registration and
            // challenge sequence.
            _jwtSecurityToken = null;
            _tokenRefreshTimer.Stop();
        }

        /// <summary>
        /// Stops only the refresh timer without discarding the cached token.
        /// The cached token will be reused on the next request
        /// if still within its validity window.
        /// </summary>
        public void StopRefreshTimer()
        {
            _log.LogInformation("Stopping token refresh timer (token preserved for reuse)");
            _tokenRefreshTimer.Stop();
        }

        /// <summary>
        /// Rearms the timer for a cached token after StopRefreshTimer; with 10 minutes left, it
        /// fires after 5. The positive-time check keeps the interval valid, and nothing happens if
        /// the timer is already running.
        /// </summary>
        private void RestartRefreshTimerIfNeeded()
        {
            if (_jwtSecurityToken != null && !_tokenRefreshTimer.Enabled)
            {
                var dueTime = _jwtSecurityToken.ValidTo - DateTime.UtcNow;
                if (dueTime.TotalMilliseconds > 0)
                {
                    _log.LogInformation("Restarting token refresh timer for existing valid token");
                    _tokenRefreshTimer.Interval = dueTime.TotalMilliseconds / 2;
                    _tokenRefreshTimer.Start();
                }
            }
        }
    }
}
