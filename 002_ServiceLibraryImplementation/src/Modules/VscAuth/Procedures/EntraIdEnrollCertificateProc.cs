/*
 * Asks a helper to install an issued certificate on the smartcard and checks the result. A COM
 * error gets exactly one retry after a pause. Any other failure throws at once. The two pub/sub
 * transport failures map to the same unavailable and timeout codes used by EnrollCertificateProc.
 * On return without an exception, installation reported Ok.
 */
using SolriRio.Common.Enums;
using SolriRio.Common.Modules.VscAuth.PublicMessages;
using Meta.Lib.Exceptions;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using System;
using System.Threading.Tasks;


namespace ServiceLibrary.Implementation.Modules.VscAuth.Procedures;

/// <summary>
/// Sends a request to the Desktop Helper application to enroll a certificate for Entra ID and waits for the result.
/// </summary>
internal sealed class EntraIdEnrollCertificateProc
{
    private readonly ILogger _log;
    private readonly IMetaPubSub _metaPubSub;

    public EntraIdEnrollCertificateProc(IMetaPubSub metaPubSub, ILogger log)
    {
        _log = log;
        _metaPubSub = metaPubSub;
    }

    public async Task Run(string certificate)
    {
        try
        {
            // Used both as each Process wait and as the pause before the retry. Task.Delay reads
            // it as milliseconds, so the pause is five seconds and the worst case is two full
            // waits plus the pause.
            const int timeout = 5000;

            var message = new InstallCertificateOnSmartcardMessage()
            {
                Certificate = certificate
            };

            // A missing subscriber or a timeout on this call skips the retry and goes straight to
            // the catch blocks.
            InstallCertificateOnSmartcardFinishedMessage reply = await _metaPubSub.Process<InstallCertificateOnSmartcardMessage, InstallCertificateOnSmartcardFinishedMessage>(message, timeout);

            // On a COM error wait a bit and try once more
            if (reply.ErrorCode == EnrollCertificateErrorCode.COMError)
            {
                await Task.Delay(timeout);
                // The retry sends a fresh message instance with the same certificate. A timeout
                // here is also reported as EnrollerTimeout.
                reply = await _metaPubSub.Process<InstallCertificateOnSmartcardMessage, InstallCertificateOnSmartcardFinishedMessage>(new InstallCertificateOnSmartcardMessage() { Certificate = certificate }, timeout);

                // A second COM error gives up with the raw code. If the retry returns some other
                // failure code, the check below handles it instead.
                if (reply.ErrorCode == EnrollCertificateErrorCode.COMError)
                    throw new CertificateEnrollmentCOMException(reply.COMErrorCode);
            }

            // Unlike EnrollCertificateProc, no error text is passed, so ErrorMessage stays null.
            if (reply.ErrorCode != EnrollCertificateErrorCode.Ok)
                throw new CertificateEnrollmentException(reply.ErrorCode);
        }
        catch (NoSubscribersException ex)
        {
            // Logged with its stack, then replaced by the enumerated reason.
            _log.LogError(ex, "No subscribers exception while Entra Id Enroll Certificate Proc");
            // Operation failed: Desktop helper not running
            throw new CertificateEnrollmentException(EnrollCertificateErrorCode.EnrollerUnavailable);
        }
        catch (TimeoutException ex)
        {
            // Also fires when the retry, not the first call, runs out of time.
            _log.LogError(ex, "Time out exception while Entra Id Enroll Certificate Proc");
            throw new CertificateEnrollmentException(EnrollCertificateErrorCode.EnrollerTimeout);
        }
    }
}
