using System.Runtime.InteropServices;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using SolriRio.Common.Enums;
using SolriRio.Common.Modules.VscAuth.PublicMessages;
using SolriRio.Common.PubSubMessages.VscAuth;
using SolriRio.Common.Utils;

namespace SolriRio.Modules.VscLogon;

/// <summary>
/// Answers the service's certificate requests for a virtual smart card in this user's session, through
/// Windows' CertEnroll COM classes (late-bound). Every request gets a reply, failures included.
/// </summary>
internal sealed class VscLogonCertEnroller : IVscLogonCertEnroller
{
    // CertEnroll and CA request values, as Microsoft documents them.
    private const int ContextUser = 0x1;
    private const int XCN_CRYPT_STRING_BASE64 = 0x1;
    private const int XCN_CRYPT_STRING_BASE64_ANY = 0x6;
    private const int XCN_CERT_NAME_STR_NONE = 0;
    private const int AllowNone = 0;
    private const int AllowUntrustedRoot = 0x4;
    private const int CR_IN_BASE64 = 0x1;
    private const int CR_OUT_BASE64 = 0x1;
    private const int CR_OUT_CHAIN = 0x100;
    private const int CR_DISP_ISSUED = 3;

    private readonly IPubSubPipeClient _pubSubPipeClient;
    private readonly ILogger<VscLogonCertEnroller> _logger;

    /// <summary>The request the Entra ID CSR came from; its key on the card takes the issued certificate.</summary>
    private dynamic? _entraIdEnrollment;

    public VscLogonCertEnroller(IPubSubPipeClient pubSubPipeClient, ILogger<VscLogonCertEnroller> logger)
    {
        _pubSubPipeClient = pubSubPipeClient;
        _logger = logger;
    }

    public async Task InitializeAsync()
    {
        await _pubSubPipeClient.TrySubscribeOnServer<EnrollCertificateMessage>();
        _pubSubPipeClient.MetaPubSub.Subscribe<EnrollCertificateMessage>(
            MetaPubSubUtils.GetSafeAsyncHandler<EnrollCertificateMessage>(OnEnrollCertificateAsync, _logger));

        await _pubSubPipeClient.TrySubscribeOnServer<CreateEntraIdLogonCSRMessage>();
        _pubSubPipeClient.MetaPubSub.Subscribe<CreateEntraIdLogonCSRMessage>(
            MetaPubSubUtils.GetSafeAsyncHandler<CreateEntraIdLogonCSRMessage>(OnCreateEntraIdLogonCSRAsync, _logger));

        await _pubSubPipeClient.TrySubscribeOnServer<InstallCertificateOnSmartcardMessage>();
        _pubSubPipeClient.MetaPubSub.Subscribe<InstallCertificateOnSmartcardMessage>(
            MetaPubSubUtils.GetSafeAsyncHandler<InstallCertificateOnSmartcardMessage>(OnInstallCertificateOnSmartcardAsync, _logger));
    }

    /// <summary>
    /// Makes a key on the card and a request from the template, submits it to the CA named by
    /// CertificateConfig and installs the issued certificate with the key.
    /// </summary>
    private async Task OnEnrollCertificateAsync(EnrollCertificateMessage message)
    {
        CertEnrollmentFinishedMessage reply;
        try
        {
            if (string.IsNullOrEmpty(message.CertificateConfig))
            {
                reply = new CertEnrollmentFinishedMessage(EnrollCertificateErrorCode.CAConfigNotFound);
            }
            else
            {
                dynamic enrollment = CreateCardRequest(message.CspName, message.ReaderName, message.Pin, message.CertificateTemplateId);
                string request = enrollment.CreateRequest(XCN_CRYPT_STRING_BASE64);

                dynamic certRequest = Create("CertificateAuthority.Request");
                int disposition = certRequest.Submit(CR_IN_BASE64, request, string.Empty, message.CertificateConfig);
                if (disposition != CR_DISP_ISSUED)
                {
                    reply = new CertEnrollmentFinishedMessage(EnrollCertificateErrorCode.CertNotIssued, errorMessage: (string)certRequest.GetDispositionMessage());
                }
                else
                {
                    string certificate = certRequest.GetCertificate(CR_OUT_BASE64 | CR_OUT_CHAIN);
                    enrollment.InstallResponse(AllowNone, certificate, XCN_CRYPT_STRING_BASE64_ANY, string.Empty);
                    reply = new CertEnrollmentFinishedMessage(EnrollCertificateErrorCode.Ok);
                }
            }
        }
        catch (COMException ex)
        {
            _logger.LogError(ex, "VscLogonCertEnroller: enrolling the logon certificate for {User} failed.", message.Username);
            reply = new CertEnrollmentFinishedMessage(EnrollCertificateErrorCode.COMError, ex.HResult, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VscLogonCertEnroller: enrolling the logon certificate for {User} failed.", message.Username);
            reply = new CertEnrollmentFinishedMessage(EnrollCertificateErrorCode.UnknownError, errorMessage: ex.Message);
        }

        await MetaPubSubUtils.SafePublishOnServer(_pubSubPipeClient, reply, _logger);
    }

    /// <summary>
    /// Makes a key on the card and returns the request for it; the request stays pending here until
    /// the service sends the certificate issued for it.
    /// </summary>
    private async Task OnCreateEntraIdLogonCSRAsync(CreateEntraIdLogonCSRMessage message)
    {
        CreateEntraIdLogonCSRFinishedMessage reply;
        try
        {
            dynamic enrollment = CreateCardRequest(message.CspName, message.ReaderName, message.Pin, string.Empty, message.Username);
            string csr = enrollment.CreateRequest(XCN_CRYPT_STRING_BASE64);
            _entraIdEnrollment = enrollment;
            reply = new CreateEntraIdLogonCSRFinishedMessage(EnrollCertificateErrorCode.Ok, csr);
        }
        catch (COMException ex)
        {
            _logger.LogError(ex, "VscLogonCertEnroller: creating the Entra ID request for {User} failed.", message.Username);
            reply = new CreateEntraIdLogonCSRFinishedMessage(EnrollCertificateErrorCode.COMError);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VscLogonCertEnroller: creating the Entra ID request for {User} failed.", message.Username);
            reply = new CreateEntraIdLogonCSRFinishedMessage(EnrollCertificateErrorCode.UnknownError);
        }

        await MetaPubSubUtils.SafePublishOnServer(_pubSubPipeClient, reply, _logger);
    }

    /// <summary>
    /// Installs the certificate issued for the pending Entra ID request; without one, the user's
    /// request store is searched for the request the certificate answers.
    /// </summary>
    private async Task OnInstallCertificateOnSmartcardAsync(InstallCertificateOnSmartcardMessage message)
    {
        InstallCertificateOnSmartcardFinishedMessage reply;
        try
        {
            dynamic? enrollment = _entraIdEnrollment;
            if (enrollment is null)
            {
                enrollment = Create("X509Enrollment.CX509Enrollment");
                enrollment.Initialize(ContextUser);
            }
            // The certificate comes from the server's issuer, which this machine's root store may not hold.
            enrollment.InstallResponse(AllowUntrustedRoot, message.Certificate, XCN_CRYPT_STRING_BASE64_ANY, string.Empty);
            _entraIdEnrollment = null;
            reply = new InstallCertificateOnSmartcardFinishedMessage(EnrollCertificateErrorCode.Ok);
        }
        catch (COMException ex)
        {
            _logger.LogError(ex, "VscLogonCertEnroller: installing the Entra ID certificate on the smart card failed.");
            reply = new InstallCertificateOnSmartcardFinishedMessage(EnrollCertificateErrorCode.COMError, ex.HResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VscLogonCertEnroller: installing the Entra ID certificate on the smart card failed.");
            reply = new InstallCertificateOnSmartcardFinishedMessage(EnrollCertificateErrorCode.UnknownError);
        }

        await MetaPubSubUtils.SafePublishOnServer(_pubSubPipeClient, reply, _logger);
    }

    /// <summary>
    /// An enrollment over a PKCS#10 request for a new key in the card's key storage provider and
    /// reader, opened with the PIN; the subject is set only when a name is given.
    /// </summary>
    private static dynamic CreateCardRequest(string cspName, string readerName, string pin, string templateName, string? subjectName = null)
    {
        dynamic privateKey = Create("X509Enrollment.CX509PrivateKey");
        privateKey.ProviderName = cspName;
        privateKey.ReaderName = readerName;
        privateKey.Pin = pin;
        privateKey.Length = 2048;

        dynamic pkcs10 = Create("X509Enrollment.CX509CertificateRequestPkcs10");
        pkcs10.InitializeFromPrivateKey(ContextUser, privateKey, templateName);
        if (subjectName is not null)
        {
            dynamic subject = Create("X509Enrollment.CX500DistinguishedName");
            subject.Encode("CN=" + subjectName, XCN_CERT_NAME_STR_NONE);
            pkcs10.Subject = subject;
        }

        dynamic enrollment = Create("X509Enrollment.CX509Enrollment");
        enrollment.InitializeFromRequest(pkcs10);
        return enrollment;
    }

    private static dynamic Create(string progId) => Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true)!)!;
}
