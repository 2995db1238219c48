/*
 * Sends an EnrollCertificateMessage over pub/sub and waits for a CertEnrollmentFinishedMessage,
 * then turns every outcome other than Ok into an exception. A normal return therefore means
 * enrollment succeeded. A COM error surfaces its raw code. Other reply codes carry the reply's
 * error text. A missing subscriber becomes EnrollerUnavailable and a timeout becomes
 * EnrollerTimeout. Exceptions thrown inside the try are not the caught types, so they propagate
 * unchanged.
 */
using SolriRio.Common.PubSubMessages.VscAuth;
using Meta.Lib.Exceptions;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using System;
using System.Threading.Tasks;


namespace ServiceLibrary.Implementation.Modules.VscAuth.Procedures;

/// <summary>
/// Sends a request to the desktop helper application to create a certificate with the given parameters and 
/// waits for the reply.
/// </summary>
internal sealed class EnrollCertificateProc
{
    private readonly ILogger _log;
    private readonly IMetaPubSub _metaPubSub;

    public EnrollCertificateProc(IMetaPubSub metaPubSub, ILogger log)
    {
        _log = log;
        _metaPubSub = metaPubSub;
    }

    /// <summary>
    /// The timeout is passed straight to Process. The logger is used only in the two catch blocks.
    /// </summary>
    public async Task Run(string username, string cspName, string readerName, string pin, string certficiateTemplateId, string certificateConfig, int timeout)
    {
        try
        {
            EnrollCertificateMessage message = new(username, cspName, readerName, pin, certficiateTemplateId, certificateConfig);

            // Throws NoSubscribersException when nothing handles the message, or TimeoutException
            // when no reply arrives in time. Both are mapped below.
            CertEnrollmentFinishedMessage reply = await _metaPubSub.Process<EnrollCertificateMessage, CertEnrollmentFinishedMessage>(message, timeout);

            // Checked before the general non-Ok test. If the order were reversed, a COM failure
            // would become a plain CertificateEnrollmentException and its COM code would be lost.
            if (reply.ErrorCode == SolriRio.Common.Enums.EnrollCertificateErrorCode.COMError)
                throw new CertificateEnrollmentCOMException(reply.COMErrorCode);

            // Covers every remaining failure code and passes along the reply's message text, which
            // may be null.
            if (reply.ErrorCode != SolriRio.Common.Enums.EnrollCertificateErrorCode.Ok)
                throw new CertificateEnrollmentException(reply.ErrorCode, reply.ErrorMessage);
        }
        catch (NoSubscribersException ex)
        {
            // The original exception is logged, then replaced; the new exception keeps no inner
            // exception.
            _log.LogError(ex, "NoSubscribersException happend while enrolling certificate procedure");
            throw new CertificateEnrollmentException(SolriRio.Common.Enums.EnrollCertificateErrorCode.EnrollerUnavailable);
        }
        catch (TimeoutException ex)
        {
            // Like the unavailable case, only the enumerated reason reaches the caller.
            _log.LogError(ex, "TimeoutException happend while enrolling certificate procedure");
            throw new CertificateEnrollmentException(SolriRio.Common.Enums.EnrollCertificateErrorCode.EnrollerTimeout);
        }
    }
}
