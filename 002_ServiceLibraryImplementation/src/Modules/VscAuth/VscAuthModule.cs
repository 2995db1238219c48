/*
 * Handles passwordless logon with smart cards created through the VSC manager. It answers pub/sub
 * requests to provision, renew and disable a card paired with a mobile authenticator, to log on
 * with that card's certificate, and to store offline logon data, and it also reacts to codes typed
 * on the lock screen. Provisioning and renewal share one interlock flag and a single-use token, so
 * only one such run proceeds at a time and each run must carry the token last issued by
 * GetProvisioningToken. Pairs live in the passwordless settings. Card creation and deletion go
 * through CreateSmartcard and DeleteSmartcard, which refresh the limit flag and the TPM primary
 * key. Progress, status and failures are reported as published messages, not as return values.
 */
using Valvavan.VscManagement;
using SolriRio.Common.Enums;
using SolriRio.Common.IO;
using SolriRio.Common.Localize;
using SolriRio.Common.Modules.ServiceProperties;
using SolriRio.Common.Modules.VscAuth;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.VscAuth;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Events;
using ServiceLibrary.Implementation.Modules.Server.Messages;
using ServiceLibrary.Implementation.Modules.VscAuth.Enums;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using ServiceLibrary.Implementation.Modules.VscAuth.Messages;
using ServiceLibrary.Implementation.Modules.VscAuth.Procedures;
using ServiceLibrary.Implementation.Modules.VscAuth.Tasks;
using ServiceLibrary.Implementation.PubSubMessages;
using ServiceLibrary.Implementation.ScreenActivation;
using ServiceLibrary.Implementation.Security.Tpm;
using ServiceLibrary.Implementation.Settings;
using ServiceLibrary.Implementation.Utils;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    /// <summary>
    /// All state is per instance. The interlock flag, the current provisioning token and the
    /// managers built in the constructor are shared by every subscribed handler, so handlers
    /// running at the same time see the same token and the same flag.
    /// </summary>
    sealed class VscAuthModule
    {
        /// <summary>
        /// Source of the card list. That list decides the limit check, the reader-name lookup after
        /// creation, and whether a TPM primary key should exist.
        /// </summary>
        readonly IVscManager _vscManager;
        readonly IServiceProperties _serviceProperties;
        /// <summary>
        /// Holds the single provisioning token currently accepted. GetProvisioningToken and every
        /// successful token match replace it, so one token can serve at most one provisioning or
        /// renewal run.
        /// </summary>
        readonly ProvisioningTokenProvider _provisioningTokenProvider;
        readonly IWorkstationHelper _workstationHelper;
        /// <summary>
        /// Stores the provisioned pairs. Changes go through Settings followed by SaveSettings, and
        /// the pair array is replaced with a new array rather than edited in place.
        /// </summary>
        readonly ISettingsManager<PasswordlessAuthSettings> _plaSettingsManager;
        /// <summary>
        /// Shared with the offline data manager, so the primary key created or deleted by
        /// UpdatePrimaryKey is the same key that manager was given.
        /// </summary>
        readonly TpmPrimaryKeyManager _tpmPrimaryKeyManager;
        readonly CredentialProviderProxy _credentialProviderProxy;
        readonly CommandLink2VisibilityController _commandLink2VisibilityController;
        readonly ITpmDeviceFactory _tpmDeviceFactory;
        readonly IWorkstationUnlocker _workstationUnlocker;
        readonly MobileLogonCurtainLifter _curtainLifter;
        readonly IMetaPubSub _metaPubSub;
        /// <summary>
        /// Stores data per offline id. The update handlers write it, lock-screen code resolution
        /// reads it, and ClearData is called with a pair's OfflineId when that pair is removed.
        /// </summary>
        readonly OfflineAuthDataManager _offlineAuthDataManager;
        readonly ILogger _log;
        /// <summary>
        /// Zero when free, one while a provisioning or renewal run is active. CompareExchange from
        /// 0 to 1 claims the flag, and Interlocked.Exchange back to 0 in each finally releases it.
        /// A request that finds the flag at 1 returns at once with no reply.
        /// </summary>
        int _provisionVscInterlock = 0;

        /// <summary>
        /// Builds the TPM helpers from the injected settings, then wires every pub/sub subscription
        /// and the credential-provider event. Finally it syncs the limit flag, the TPM flag and the
        /// primary key with the machine's current state. Only curtainLifter is checked for null;
        /// the other arguments are stored as given.
        /// </summary>
        public VscAuthModule(IVscManager vscManager,
                             IWorkstationHelper workstationHelper,
                             IWorkstationUnlocker workstationUnlocker,
                             MobileLogonCurtainLifter curtainLifter,
                             ISettingsManager<PasswordlessAuthSettings> plaSettingsManager,
                             ISettingsManager<TpmSettings> tpmSettingsManager,
                             IPrimaryKeyHandleStore primaryKeyHandleStore,
                             IServiceProperties serviceProperties,
                             VscAuthModuleConfiguration configuration,
                             CredentialProviderProxy credentialProviderProxy,
                             IFileSerializer fileSerializer,
                             IMetaPubSub metaPubSub,
                             ILogger<VscAuthModule> log)
        {

            _vscManager = vscManager;
            _credentialProviderProxy = credentialProviderProxy;
            _workstationHelper = workstationHelper;
            _plaSettingsManager = plaSettingsManager;
            _serviceProperties = serviceProperties;
            _metaPubSub = metaPubSub;
            _workstationUnlocker = workstationUnlocker;
            _curtainLifter = curtainLifter ?? throw new ArgumentNullException(nameof(curtainLifter));
            _log = log;
            _provisioningTokenProvider = new ProvisioningTokenProvider();

            // The picker receives the TPM settings and is passed to both the primary key manager
            // and the offline data manager, so both use the same device factory.
            _tpmDeviceFactory = new TpmDeviceFactoryPicker(tpmSettingsManager);
            _tpmPrimaryKeyManager = new TpmPrimaryKeyManager(_tpmDeviceFactory, primaryKeyHandleStore);

            // Order matters: the primary key manager and the device factory must already exist,
            // because the offline data manager takes them as arguments.
            _offlineAuthDataManager = new OfflineAuthDataManager(configuration.OfflineDataStoragePath, plaSettingsManager,fileSerializer, _tpmPrimaryKeyManager, _tpmDeviceFactory);

            _commandLink2VisibilityController = new CommandLink2VisibilityController(credentialProviderProxy,
                                                                                     plaSettingsManager,
                                                                                     _log);


            // Each handler is wrapped by GetSafeAsyncHandler with the module logger before
            // subscribing. The ArgumentNullException thrown by the handlers' own input checks
            // therefore propagates into that wrapper.
            _metaPubSub.Subscribe<ProvisionVscAuthMessage>(MetaPubSubUtils.GetSafeAsyncHandler<ProvisionVscAuthMessage>(ProvisionPasswordlessAuthorization, _log));
            _metaPubSub.Subscribe<ProvisionEntraIdVscAuthMessage>(MetaPubSubUtils.GetSafeAsyncHandler<ProvisionEntraIdVscAuthMessage>(ProvisionEntraIdPasswordlessAuthorization, _log));
            _metaPubSub.Subscribe<UpdateOfflineAuthDataMessage>(MetaPubSubUtils.GetSafeAsyncHandler<UpdateOfflineAuthDataMessage>(UpdateOfflineAuthData, _log));
            _metaPubSub.Subscribe<UpdateOfflineAuthDataByBleMessage>(MetaPubSubUtils.GetSafeAsyncHandler<UpdateOfflineAuthDataByBleMessage>(UpdateOfflineAuthDataByBle, _log));
            _metaPubSub.Subscribe<RenewVscAuthMessage>(MetaPubSubUtils.GetSafeAsyncHandler<RenewVscAuthMessage>(RenewVscAuth, _log));
            _metaPubSub.Subscribe<RenewEntraIdVscAuthMessage>(MetaPubSubUtils.GetSafeAsyncHandler<RenewEntraIdVscAuthMessage>(RenewEntraIdVscAuth, _log));
            _metaPubSub.Subscribe<LogonWithCertMessage>(MetaPubSubUtils.GetSafeAsyncHandler<LogonWithCertMessage>(LogonWithCert, _log));
            _metaPubSub.Subscribe<GetProvisioningTokenMessage>(MetaPubSubUtils.GetSafeAsyncHandler<GetProvisioningTokenMessage>(GetProvisioningToken, _log));
            _metaPubSub.Subscribe<GetProvisionedPairsMessage>(MetaPubSubUtils.GetSafeAsyncHandler<GetProvisionedPairsMessage>(GetProvisionedPairs, _log));
            _metaPubSub.Subscribe<DisablePasswordlessAuthMessage>(MetaPubSubUtils.GetSafeAsyncHandler<DisablePasswordlessAuthMessage>(DisablePasswordlessAuthorization, _log));

            // Offline codes arrive as an event, not as a pub/sub message, so this handler runs as
            // async void and nothing awaits it.
            _credentialProviderProxy.OfflineAuthCodeReceived += CredentialProviderProxy_OfflineAuthCodeReceived;
            // Startup sync: these three calls make the service properties and the primary key
            // match whatever cards already exist, before this instance creates or deletes any
            // card.
            UpdatePLALimit();
            UpdateTpmState();
            UpdatePrimaryKey();
        }

        /// <summary>
        /// Provisions a new card for a mobile authenticator. It validates the request, claims the
        /// interlock, then checks the token, duplicate pairs, the console user and the TPM state.
        /// It then creates the card, enrolls a certificate on it, sends the PIN to the mobile and
        /// saves the pair. Failures become an error code and message that the outer finally
        /// publishes, and the inner finally deletes any half-built card.
        /// </summary>
        async Task ProvisionPasswordlessAuthorization(ProvisionVscAuthMessage msg)
        {
            // Runs before the interlock is taken, so a message with a blank field throws
            // ArgumentNullException without touching the lock or the token.
            CheckStringForNullOrEmpty(msg.MobileDeviceId, nameof(msg.MobileDeviceId));
            CheckStringForNullOrEmpty(msg.CertificateTemplateId, nameof(msg.CertificateTemplateId));
            CheckStringForNullOrEmpty(msg.CertificateConfig, nameof(msg.CertificateConfig));
            CheckStringForNullOrEmpty(msg.CspName, nameof(msg.CspName));
            CheckStringForNullOrEmpty(msg.UserName, nameof(msg.UserName));
            CheckStringForNullOrEmpty(msg.DomainName, nameof(msg.DomainName));
            CheckStringForNullOrEmpty(msg.MobileDeviceName, nameof(msg.MobileDeviceName));
            CheckStringForNullOrEmpty(msg.Token, nameof(msg.Token));

            // If another run holds the flag, the whole body is skipped and the sender receives no
            // status or failure message.
            if (Interlocked.CompareExchange(ref _provisionVscInterlock, 1, 0) == 0)
            {
                var errorCode = VscProvisioningErrorCode.Ok;
                string errorMessage = string.Empty;

                try
                {
                    // Disposed when this try block is left, which happens before the outer finally
                    // publishes the final status messages.
                    using var progressNotifier = new ProgressNotifier<ProvisioningInProgressMessage>(5000, _metaPubSub,
                                                        new ProvisioningInProgressMessage(msg.MobileDeviceId));

                    // A wrong token returns early without a new token being generated, so the
                    // current token stays valid for a retry. The outer finally still reports
                    // InvalidToken and frees the interlock.
                    if (msg.Token != _provisioningTokenProvider.ProvisioningToken)
                    {
                        _log.LogError("Invalid token received");
                        errorCode = VscProvisioningErrorCode.InvalidToken;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.InvalidToken"];
                        return;
                    }
                    // The matched token is replaced right away, before any later check, so a
                    // request that then fails on a later check cannot reuse it.
                    _provisioningTokenProvider.GenerateNewProvisioningToken();

                    _log.LogInformation("Enrolling passwordless authorization for " + msg.UserName);
                    // Progress messages start before the checks below. A pair counts as a
                    // duplicate when user and domain match and its stored mobile id equals either
                    // the physical or the logical mobile id of the request, which mirrors how
                    // pairMobileId is chosen when saving.
                    progressNotifier.Start();

                    // Check if provisioning request is valid
                    if (_plaSettingsManager.Settings.PasswordlessAuthPairSettings.FirstOrDefault(p =>
                        (p.MobileDeviceId == msg.PhysicalMobileDeviceId || p.MobileDeviceId == msg.MobileDeviceId) && p.UserName == msg.UserName && p.DomainName == msg.DomainName) != null)
                    {
                        _log.LogInformation($"PLA already provisioned for that user-authenticator pair");
                        errorCode = VscProvisioningErrorCode.AlreadyProvisioned;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.AlreadyProvisioned"];
                        return;
                    }

                    // Only the console session user is accepted. The pattern fails when
                    // GetConsoleSessionId gives no uint, and the name comparison is exact and
                    // case-sensitive.
                    if (_workstationHelper.GetConsoleSessionId() is not uint consoleSessionId || _workstationHelper.GetSessionName(consoleSessionId) != msg.UserName)
                    {
                        _log.LogError("Current session user name doesn't match main user name specified for PLA");
                        errorCode = VscProvisioningErrorCode.InvalidUsername;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.InvalidUsername"];
                        return;
                    }

                    // The TPM checks run in a fixed order and the first failing one sets the
                    // reported code. For example, a TPM that is installed, version 2, activated
                    // and enabled but not owned reports TpmNotOwned. These are the same five
                    // conditions UpdateTpmState combines into TpmEnabled.
                    var tpmState = _workstationHelper.GetTpmState();

                    if (!tpmState.IsInstalled)
                    {
                        _log.LogError("TPM not installed");
                        errorCode = VscProvisioningErrorCode.TpmNotInstalled;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotInstalled"];
                        return;
                    }
                    // Only major version 2 passes; any other major version ends the run here.
                    if (tpmState.SpecVersion.Major != 2)
                    {
                        _log.LogInformation("Installed TPM implements specification that is not supported");
                        errorCode = VscProvisioningErrorCode.TpmUnsupportedSpecification;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmUnsupportedSpecification"];
                        return;
                    }
                    if (!tpmState.IsActivated)
                    {
                        _log.LogError("TPM not activated");
                        errorCode = VscProvisioningErrorCode.TpmNotActivated;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotActivated"];
                        return;
                    }
                    if (!tpmState.IsEnabled)
                    {
                        _log.LogError("TPM not installed");
                        errorCode = VscProvisioningErrorCode.TpmNotEnabled;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotEnabled"];
                        return;
                    }
                    if (!tpmState.IsOwned)
                    {
                        _log.LogError("TPM not owned");
                        errorCode = VscProvisioningErrorCode.TpmNotOwned;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotOwned"];
                        return;
                    }
                    // Stops when the card list holds exactly 9 entries, the same count
                    // UpdatePLALimit uses for PLALimitReached. With 8 cards the run continues, and
                    // the new card brings the count to 9.
                    if (_vscManager.GetVscList().Count() == 9)
                    {
                        _log.LogError("VSC limit reached");
                        errorCode = VscProvisioningErrorCode.VscLimitReached;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.VscLimitReached"];
                        return;
                    }

                    // cleanupOnExit stays true until the pair is saved, so any exit from this try
                    // after the card exists, by return or by exception, deletes the card in the
                    // finally below. creationResult stays null until CreateSmartcard returns, so
                    // cleanup is skipped for failures before that point.
                    var cleanupOnExit = true;
                    CreateSmartcardOutput? creationResult = null;

                    try
                    {
                        _log.LogInformation("Enrolling passwordless authorization for " + msg.UserName);
                        progressNotifier.Start();

                        // The dashes are removed, so the 36-character GUID text becomes 32 hex
                        // characters before VscName combines it with the mobile device name and
                        // the user name.
                        var guid = Guid.NewGuid().ToString().Replace("-", "");
                        string vscNameStr = new VscName(guid, msg.MobileDeviceName, msg.UserName).ToString();

                        // A new random admin key and PIN are made for each card. The PIN is later
                        // passed to certificate enrollment as a string and sent to the mobile as
                        // bytes; the admin key is used only at creation in this code.
                        byte[] adminKey = GetRandomAdminKey();
                        byte[] pin = GetRandomPin();

                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.Enrolling);
                        _log.LogInformation("Creating VSC: " + vscNameStr);

                        // CreateSmartcard rethrows COMException as VscOperationFailedException,
                        // which the catch below maps to VscOperationFailed with the exception's
                        // ErrorCode placed in the message.
                        creationResult = await CreateSmartcard(vscNameStr, adminKey, pin);
                        // A reboot request counts as a failure. The return leaves cleanupOnExit
                        // true with creationResult set, so the finally deletes the card and the
                        // outer finally reports UnexpectedRebootRequested.
                        if (creationResult.RebootRequired)
                        {
                            _log.LogInformation("Reboot requested after VSC creation. Canceling.");
                            // VSC creation is commited after reboot, so initial VSC should be deleted
                            cleanupOnExit = true;
                            errorCode = VscProvisioningErrorCode.UnexpectedRebootRequested;
                            return;
                        }

                        // Find VSC reader name assigned by the system
                        var vscList = _vscManager.GetVscList();
                        // The reader name is found by matching the new instance id in a fresh
                        // list. If the card is missing, First throws InvalidOperationException,
                        // which the generic catch maps to UnknownError.
                        var readerName = vscList.First(vsc => vsc.DeviceId == creationResult.VscInstanceId).ReaderName;

                        _log.LogInformation("Enrolling VSC certificate");
                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.RequestingCertificate);

                        var proc = new EnrollCertificateProc(_metaPubSub, _log);
                        // The PIN bytes are turned back into a string with ASCII, matching how
                        // GetRandomPin encoded them. Certificate template and configuration come
                        // straight from the request.
                        await proc.Run(msg.UserName, msg.CspName, readerName, Encoding.ASCII.GetString(pin), msg.CertificateTemplateId, msg.CertificateConfig, 120_000);

                        progressNotifier.Stop();

                        // An offline id is taken only after enrollment succeeds. It is sent to the
                        // mobile with the card name and PIN, then stored in the pair, so later
                        // offline data updates and ClearData can find it.
                        var offlineId = _offlineAuthDataManager.GetAvailableOfflineId();
                        _log.LogInformation("Saving credentials to mobile device");
                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.SavingCredentials);
                        var saveCredsProc = new SaveVscAuthCredentialsProc(_metaPubSub, _log);
                        await saveCredsProc.Run(msg.MobileDeviceId, vscNameStr, pin, offlineId, 60_000);

                        // Save paired authenticator data
                        var plaPairGuid = Guid.NewGuid().ToString().Replace("-", "");
                        // The physical id is preferred when present. It is one of the two ids the
                        // duplicate check compares against, so a second request from the same
                        // authenticator is detected.
                        var pairMobileId = String.IsNullOrEmpty(msg.PhysicalMobileDeviceId) ? msg.MobileDeviceId : msg.PhysicalMobileDeviceId;
                        await SavePasswordlessAuthPair(new PasswordlessAuthPairSettings
                        {
                            Id = plaPairGuid,
                            VscName = creationResult.VscName,
                            VscInstanceId = creationResult.VscInstanceId,
                            MobileDeviceId = pairMobileId,
                            MobileDeviceName = msg.MobileDeviceName,
                            UserName = msg.UserName,
                            DomainName = msg.DomainName,
                            CspName = msg.CspName,
                            OfflineId = offlineId,
                        });

                        _log.LogInformation("Passwordless Authorization for " + msg.UserName + " is ready");
                        // Cleared only after the pair is saved. If SavePasswordlessAuthPair
                        // throws, the finally still deletes the card and removes any pair with
                        // this card name.
                        cleanupOnExit = false;
                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.Finished);
                    }
                    catch (CertificateEnrollmentCOMException e)
                    {
                        _log.LogError(e, "Certificate Enrollment COM Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.CertEnrollmentFailed;
                        // The hex error code itself becomes the failure message, untranslated.
                        errorMessage = e.HexErrorCode;
                    }
                    catch (CertificateEnrollmentException e)
                    {
                        _log.LogError(e, "Certificate Enrollment Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.CertEnrollmentFailed;
                        // A translated text wraps the exception's own message only when the code
                        // is UnknownError and a message is present; any other code is reported by
                        // its enum name.
                        if (e.ErrorCode == EnrollCertificateErrorCode.UnknownError &&
                            !string.IsNullOrEmpty(e.ErrorMessage))
                            errorMessage = string.Format(TranslationSource.Instance["PasswordlethAuth.Error.CertEnrollmentFailed"], e.ErrorMessage);
                        else
                            errorMessage = e.ErrorCode.ToString();
                    }
                    catch (CredentialsSavingException e)
                    {
                        _log.LogError(e, "Credentials Saving Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.CredentialsSaveFailed;
                        errorMessage = e.ErrorCode.ToString();
                    }
                    catch (VscOperationFailedException e)
                    {
                        _log.LogError(e, "Smartcard creation failed");
                        errorCode = VscProvisioningErrorCode.VscOperationFailed;
                        errorMessage = string.Format(TranslationSource.Instance["PasswordlethAuth.Error.VscCreateFailed"], e.ErrorCode);
                    }
                    catch (MobileDoesntResponseException e)
                    {
                        _log.LogError(e, "Mobile doesn't response Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.MobileDoesntResponse;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.MobileDoesntResponse"];
                    }
                    catch (Exception e)
                    {
                        _log.LogError(e, "Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.UnknownError;
                        errorMessage = VscProvisioningErrorCode.UnknownError.ToString();
                    }
                    finally
                    {
                        // Cleanup deletes the card first, then the pair. If DeleteSmartcard throws
                        // VscOperationFailedException here, the pair removal is skipped and the
                        // exception leaves the method after the outer finally has run.
                        if (cleanupOnExit && creationResult != null)
                        {
                            await DeleteSmartcard(creationResult.VscInstanceId);
                            await RemovePasswordlessAuthPair(creationResult.VscName);
                            _log.LogInformation("Cleanup on exit for " + creationResult.VscInstanceId + " finished");
                        }
                    }
                }
                finally
                {
                    // Only runs that did not end in Ok publish the failure message and the Failed
                    // status. Every run that got the interlock then ends with NotRunning, so early
                    // returns such as InvalidToken are reported the same way as exceptions.
                    if (errorCode != VscProvisioningErrorCode.Ok)
                    {
                        _log.LogInformation($"Exiting with error code: {errorCode}");
                        await MetaPubSubUtils.SafePublish(_metaPubSub, new VscAuthProvisioningFailedMessage(msg.MobileDeviceId, errorCode));
                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.Failed, errorMessage);
                    }
                    await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.NotRunning);

                    // Released last, after all status messages, so a new run cannot start while
                    // this run's messages are still being sent.
                    Interlocked.Exchange(ref _provisionVscInterlock, 0);
                }
            }
        }

        /// <summary>
        /// Follows the same flow as ProvisionPasswordlessAuthorization, with three differences. The
        /// duplicate check ignores the domain. The user is checked through the user principal name
        /// instead of the console session. The certificate is issued by the mobile authenticator
        /// for a CSR made on the new card, not by local enrollment. CspName is stored in the pair
        /// but is not checked for blank here.
        /// </summary>
        async Task ProvisionEntraIdPasswordlessAuthorization(ProvisionEntraIdVscAuthMessage msg)
        {
            CheckStringForNullOrEmpty(msg.MobileDeviceId, nameof(msg.MobileDeviceId));
            CheckStringForNullOrEmpty(msg.UserName, nameof(msg.UserName));
            CheckStringForNullOrEmpty(msg.MobileDeviceName, nameof(msg.MobileDeviceName));
            CheckStringForNullOrEmpty(msg.Token, nameof(msg.Token));
            CheckStringForNullOrEmpty(msg.DomainName, nameof(msg.DomainName));

            if (Interlocked.CompareExchange(ref _provisionVscInterlock, 1, 0) == 0)
            {
                var errorCode = VscProvisioningErrorCode.Ok;
                string errorMessage = string.Empty;

                try
                {
                    using var progressNotifier = new ProgressNotifier<ProvisioningInProgressMessage>(5000, _metaPubSub,
                                                        new ProvisioningInProgressMessage(msg.MobileDeviceId));

                    if (msg.Token != _provisioningTokenProvider.ProvisioningToken)
                    {
                        _log.LogError("Invalid token received");
                        errorCode = VscProvisioningErrorCode.InvalidToken;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.VscProvisioningErrorCode.InvalidToken"];
                        return;
                    }
                    _provisioningTokenProvider.GenerateNewProvisioningToken();

                    _log.LogInformation("Enrolling passwordless authorization for " + msg.UserName);
                    progressNotifier.Start();

                    // Check if provisioning request is valid
                    if (_plaSettingsManager.Settings.PasswordlessAuthPairSettings.FirstOrDefault(p =>
                        (p.MobileDeviceId == msg.PhysicalMobileDeviceId || p.MobileDeviceId == msg.MobileDeviceId) && p.UserName == msg.UserName) != null)
                    {
                        _log.LogInformation($"PLA already provisioned for that user-authenticator pair");
                        errorCode = VscProvisioningErrorCode.AlreadyProvisioned;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.AlreadyProvisioned"];
                        return;
                    }

                    // The reply's UserPrincipalName must equal the requested user name exactly, or
                    // the run ends with InvalidUsername.
                    if ((await _metaPubSub.Process<GetUserPrincipalNameMessage, GetUserPrincipalNameMessageReply>(new GetUserPrincipalNameMessage(msg.UserName))).UserPrincipalName != msg.UserName)
                    {
                        _log.LogError("Current session user principal name doesn't match main user name specified for PLA");
                        errorCode = VscProvisioningErrorCode.InvalidUsername;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.InvalidUsername"];
                        return;
                    }

                    var tpmState = _workstationHelper.GetTpmState();

                    if (!tpmState.IsInstalled)
                    {
                        _log.LogError("TPM not installed");
                        errorCode = VscProvisioningErrorCode.TpmNotInstalled;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotInstalled"];
                        return;
                    }
                    if (tpmState.SpecVersion.Major != 2)
                    {
                        _log.LogInformation("Installed TPM implements specification that is not supported");
                        errorCode = VscProvisioningErrorCode.TpmUnsupportedSpecification;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmUnsupportedSpecification"];
                        return;
                    }
                    if (!tpmState.IsActivated)
                    {
                        _log.LogError("TPM not activated");
                        errorCode = VscProvisioningErrorCode.TpmNotActivated;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotActivated"];
                        return;
                    }
                    if (!tpmState.IsEnabled)
                    {
                        _log.LogError("TPM not installed");
                        errorCode = VscProvisioningErrorCode.TpmNotEnabled;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotEnabled"];
                        return;
                    }
                    if (!tpmState.IsOwned)
                    {
                        _log.LogError("TPM not owned");
                        errorCode = VscProvisioningErrorCode.TpmNotOwned;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.TpmNotOwned"];
                        return;
                    }
                    if (_vscManager.GetVscList().Count() == 9)
                    {
                        _log.LogError("VSC limit reached");
                        errorCode = VscProvisioningErrorCode.VscLimitReached;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.VscLimitReached"];
                        return;
                    }

                    var cleanupOnExit = true;
                    CreateSmartcardOutput? creationResult = null;

                    try
                    {
                        _log.LogInformation("Enrolling passwordless authorization for " + msg.UserName);
                        progressNotifier.Start();

                        var guid = Guid.NewGuid().ToString().Replace("-", "");
                        string vscNameStr = new VscName(guid, msg.MobileDeviceName, msg.UserName).ToString();

                        byte[] adminKey = GetRandomAdminKey();
                        byte[] pin = GetRandomPin();

                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.Enrolling);
                        _log.LogInformation("Creating VSC: " + vscNameStr);

                        creationResult = await CreateSmartcard(vscNameStr, adminKey, pin);
                        if (creationResult.RebootRequired)
                        {
                            _log.LogInformation("Reboot requested after VSC creation. Canceling.");
                            // VSC creation is commited after reboot, so initial VSC should be deleted
                            cleanupOnExit = true;
                            errorCode = VscProvisioningErrorCode.UnexpectedRebootRequested;
                            return;
                        }

                        var vscList = _vscManager.GetVscList();
                        // Reader lookup as in local provisioning; the reader name is handed to CSR
                        // creation so the request is made against the new card.
                        var readerName = vscList.First(vsc => vsc.DeviceId == creationResult.VscInstanceId).ReaderName;

                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.RequestingCertificate);
                        _log.LogInformation("Creating CSR");
                        var createCsrProc = new CreateEntraIdLogonCSRProc(_metaPubSub, _log);
                        var csr = await createCsrProc.Run(msg.UserName, msg.CspName, readerName, Encoding.ASCII.GetString(pin), 120_000);

                        _log.LogInformation("Getting tenantId");
                        string tenantId = (await _metaPubSub.Process<GetTenantIdMessage, GetTenantIdMessageReply>(new GetTenantIdMessage(msg.UserName))).TenantId;
                        _log.LogInformation($"Retrieved tenantId - {tenantId}");

                        // A null or empty tenant id throws GettingEntraIdConfigurationsException.
                        // The catch below turns it into GettingConfigurations, and cleanupOnExit
                        // makes the finally delete the card.
                        if (string.IsNullOrEmpty(tenantId))
                        {
                            throw new SolriRio.Common.Modules.VscAuth.Exceptions.GettingEntraIdConfigurationsException();
                        }

                        _log.LogInformation("Sending CSR and tenant ID to mobile authenticator");

                        // Addressed to MobileDeviceId. A TimeoutException inside
                        // SendRequestAndAwaitResponseAsync becomes MobileDoesntResponseException
                        // and therefore MobileDoesntResponse.
                        var createCertReply = await SendRequestAndAwaitResponseAsync<CreateCertificateForEntraIdMessage, CreateCertificateForEntraIdMessageReply>(new CreateCertificateForEntraIdMessage(msg.MobileDeviceId, tenantId, csr));

                        _log.LogInformation("Importing CA public certificate");
                        // The CA certificate from the reply is imported into the local machine
                        // Root store before the issued certificate is enrolled. The cleanup in the
                        // finally below deletes only the card and the pair, not this import.
                        CertificateUtils.ImportCertificate(createCertReply.CaPublicCertificate, StoreName.Root, StoreLocation.LocalMachine);

                        _log.LogInformation("Enrolling VSC certificate");
                        var proc = new EntraIdEnrollCertificateProc(_metaPubSub, _log);
                        await proc.Run(createCertReply.Certificate);

                        progressNotifier.Stop();

                        var offlineId = _offlineAuthDataManager.GetAvailableOfflineId();
                        _log.LogInformation("Saving credentials to mobile device");
                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.SavingCredentials);
                        var saveCredsProc = new SaveVscAuthCredentialsProc(_metaPubSub, _log);
                        await saveCredsProc.Run(msg.MobileDeviceId, vscNameStr, pin, offlineId, 60_000);

                        // Save paired authenticator data
                        var plaPairGuid = Guid.NewGuid().ToString().Replace("-", "");
                        var pairMobileId = String.IsNullOrEmpty(msg.PhysicalMobileDeviceId) ? msg.MobileDeviceId : msg.PhysicalMobileDeviceId;
                        await SavePasswordlessAuthPair(new PasswordlessAuthPairSettings
                        {
                            Id = plaPairGuid,
                            VscName = creationResult.VscName,
                            VscInstanceId = creationResult.VscInstanceId,
                            MobileDeviceId = pairMobileId,
                            MobileDeviceName = msg.MobileDeviceName,
                            UserName = msg.UserName,
                            DomainName = msg.DomainName,
                            CspName = msg.CspName,
                            OfflineId = offlineId,
                        });

                        _log.LogInformation("Passwordless Authorization for " + msg.UserName + " is ready");
                        cleanupOnExit = false;
                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.Finished);
                    }
                    catch (CertificateEnrollmentCOMException e)
                    {
                        _log.LogError(e, "Certificate Enrollment COM Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.CertEnrollmentFailed;
                        errorMessage = e.HexErrorCode;
                    }
                    catch (CertificateEnrollmentException e)
                    {
                        _log.LogError(e, "Certificate Enrollment Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.CertEnrollmentFailed;
                        if (e.ErrorCode == EnrollCertificateErrorCode.UnknownError
                            && !string.IsNullOrEmpty(e.ErrorMessage))
                        {
                            errorMessage = string.Format(TranslationSource.Instance["PasswordlethAuth.Error.CertEnrollmentFailed"], e.ErrorMessage);
                        }
                        else
                        {
                            errorMessage = e.ErrorCode.ToString();
                        }
                    }
                    catch (CredentialsSavingException e)
                    {
                        _log.LogError(e, "Credentials Saving Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.CredentialsSaveFailed;
                        errorMessage = e.ErrorCode.ToString();
                    }
                    catch (VscOperationFailedException e)
                    {
                        _log.LogError(e, "Smartcard creation failed");
                        errorCode = VscProvisioningErrorCode.VscOperationFailed;
                        errorMessage = string.Format(TranslationSource.Instance["PasswordlethAuth.Error.VscCreateFailed"], e.ErrorCode);
                    }
                    catch (SolriRio.Common.Modules.VscAuth.Exceptions.GettingEntraIdConfigurationsException e)
                    {
                        _log.LogError(e, "Getting Entra Id Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.GettingConfigurations;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.GettingConfigurations"];
                    }
                    catch (MobileDoesntResponseException e)
                    {
                        _log.LogError(e, "Mobile doesnt response Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.MobileDoesntResponse;
                        errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.MobileDoesntResponse"];
                    }
                    catch (Exception e)
                    {
                        _log.LogError(e, "Exception while Provisioning Passwordless Authorization");
                        errorCode = VscProvisioningErrorCode.UnknownError;
                        errorMessage = VscProvisioningErrorCode.UnknownError.ToString();
                    }
                    finally
                    {
                        if (cleanupOnExit && creationResult != null)
                        {
                            await DeleteSmartcard(creationResult.VscInstanceId);
                            await RemovePasswordlessAuthPair(creationResult.VscName);
                            _log.LogInformation("Cleanup on exit for " + creationResult.VscInstanceId + " finished");
                        }
                    }
                }
                finally
                {
                    if (errorCode != VscProvisioningErrorCode.Ok)
                    {
                        _log.LogInformation($"Exiting with error code: {errorCode}");
                        await MetaPubSubUtils.SafePublish(_metaPubSub, new VscAuthProvisioningFailedMessage(msg.MobileDeviceId, errorCode));
                        await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.Failed, errorMessage);
                    }
                    await PublishProvisioningStatusChange(msg.UserName, VscProvisioningStatus.NotRunning);

                    Interlocked.Exchange(ref _provisionVscInterlock, 0);
                }
            }
        }

        /// <summary>
        /// Handles a code typed on the lock screen. It resolves the code to stored offline data and
        /// unlocks with it. On any failure it publishes WorkstationUnlockFailedMessage and sends a
        /// translated error back to the same credential provider client.
        /// </summary>
        private async void CredentialProviderProxy_OfflineAuthCodeReceived(object sender, OfflineAuthCodeReceivedEventArgs e)
        {
            _log.LogInformation("OfflineAuthCodeReceived, clientId: {ClientId}", e.ClientId);
            string code = e.Code;
            // Blank or whitespace-only codes return without recording an action cause or sending
            // any error to the client.
            if (string.IsNullOrWhiteSpace(code))
            {
                _log.LogDebug("Received empty offline auth code. Skipping auth procedure.");
                return;
            }

            _log.LogInformation("Attempting passwordless offline logon with code entered on lock screen, clientId: " + e.ClientId);
            // The action cause is recorded before resolving, with an empty device name, and
            // recorded again with the device name once the code resolves.
            await MetaPubSubUtils.SafePublish(_metaPubSub,
                    new RecordWorkstationActionCauseMessage(WorkstationActionCause.MobileOfflinePassword(string.Empty)),
                    _log);

            var logonSuccessful = false;
            try
            {
                var proc = new OfflineCertificateLogonProc(_offlineAuthDataManager, _workstationUnlocker);
                // Resolve may return null or throw InvalidAuthorizationCodeException or
                // PlaNotEnrolledException. All three leave logonSuccessful false and lead to the
                // failure branch below.
                var authData = proc.Resolve(code);
                if (authData != null)
                {
                    await MetaPubSubUtils.SafePublish(_metaPubSub,
                        new RecordWorkstationActionCauseMessage(
                            WorkstationActionCause.MobileOfflinePassword(authData.MobileDeviceName)),
                        _log);

                    var result = await proc.Unlock(authData, e.ClientId);
                    // Only LogonResultWait.Accepted counts as success; any other result takes the
                    // failure branch.
                    logonSuccessful = result == LogonResultWait.Accepted;
                }
            }
            catch (InvalidAuthorizationCodeException)
            {
                _log.LogError("Entered invalid authorization code");
            }
            catch (PlaNotEnrolledException)
            {
                _log.LogError("PLA is not enrolled for  user");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Exception during offline logon");
            }

            if (logonSuccessful)
            {
                _log.LogInformation("Logon successful");
            }
            else
            {
                _log.LogInformation("Logon failed");
                await MetaPubSubUtils.SafePublish(_metaPubSub, new WorkstationUnlockFailedMessage(), _log);

                var msg = TranslationSource.Instance["CredentialProvider.OfflineAuth.Error.InvalidCode"];
                await _credentialProviderProxy.SendError(msg, e.ClientId);
            }
        }

        /// <summary>
        /// Handles an online logon request from the mobile. It finds the pair by mobile id, user
        /// and domain, lifts the logon curtain and unlocks with the supplied PIN. It then publishes
        /// the reply followed by an unlock-performed or unlock-failed message.
        /// </summary>
        async Task LogonWithCert(LogonWithCertMessage msg)
        {
            _log.LogInformation("Attempting passwordless logon for " + msg.Username + " as per mobile authenticator request, clientId: " + msg.ClientId);

            // Disconnect stays disabled until UpdateOfflineAuthData publishes
            // EnableServerDisconnectMessage after its delay. The BLE update handler does not
            // publish it.
            if (msg.WaitOfflinePasswordUpdate)
            {
                _log.LogInformation("Disabling server disconnect after successful logon to wait offline password update from mobile authenticator");
                await MetaPubSubUtils.SafePublish(_metaPubSub, new DisableServerDisconnectMessage());
            }

            // A new logon procedure is built for each request. The code below treats a null
            // Resolve result as no enrolled pair.
            var logonProc = new CertificateLogonProc(_plaSettingsManager, _workstationUnlocker);
            var authData = logonProc.Resolve(msg.MobileDeviceId, msg.Username, msg.Domain);
            LogonWithCertMessageReply reply;

            if (authData == null)
            {
                _log.LogError("PLA is not enrolled for " + msg.Username + " user");
                // A missing pair skips both curtain lifting and unlock. The reply from
                // ReplyPairMissing is still published, and its Success value decides which
                // follow-up message goes out.
                reply = msg.ReplyPairMissing();
            }
            else
            {
                // Lifted before unlocking, and only when a pair was found.
                _curtainLifter.LiftIfLocked();
                var result = await logonProc.Unlock(authData, msg.Pin, msg.ClientId);
                reply = msg.Reply(result);
            }

            if (reply.Success)
            {
                _log.LogInformation(msg.Username + " logon successful");
                await MetaPubSubUtils.SafePublish(_metaPubSub, reply);
                await MetaPubSubUtils.SafePublish(_metaPubSub, new WorkstationUnlockByMobilePerformedMessage(true));
            }
            else
            {
                _log.LogInformation($"{msg.Username} logon failed: {reply.Outcome}");
                await MetaPubSubUtils.SafePublish(_metaPubSub, reply);
                await MetaPubSubUtils.SafePublish(_metaPubSub, new WorkstationUnlockFailedMessage(), _log);
            }
        }

        /// <summary>
        /// Stores fresh offline logon data for an existing pair. The pair supplies device name,
        /// card name, reader name and CSP; the message supplies PIN, user, domain, HotpSecret and
        /// code limits. Once the input checks pass, a reply with the success flag is published
        /// whatever the outcome, and server disconnect is re-enabled one second later.
        /// </summary>
        async Task UpdateOfflineAuthData(UpdateOfflineAuthDataMessage msg)
        {
            _log.LogInformation("Received request to update offline auth data");
            // These checks throw before the try, so a blank field produces neither a reply nor the
            // delayed EnableServerDisconnectMessage.
            CheckStringForNullOrEmpty(msg.SenderId, nameof(msg.SenderId));
            CheckStringForNullOrEmpty(msg.UpdateRequestId, nameof(msg.UpdateRequestId));
            CheckStringForNullOrEmpty(msg.Pin, nameof(msg.Pin));
            CheckStringForNullOrEmpty(msg.Username, nameof(msg.Username));
            CheckStringForNullOrEmpty(msg.Domain, nameof(msg.Domain));

            bool success = false;
            try
            {
                // The pair must match mobile id, user and domain exactly. No match throws
                // PlaNotEnrolledException, which the catch turns into an error notification and a
                // false reply.
                var pairSettings = _plaSettingsManager.Settings.PasswordlessAuthPairSettings.FirstOrDefault(p =>
                        p.MobileDeviceId == msg.MobileDeviceId && p.UserName == msg.Username && p.DomainName == msg.Domain);
                if (pairSettings == null)
                    throw new PlaNotEnrolledException();

                using var progressNotifier = new ProgressNotifier<OfflineAuthDataUpdateInProgressMessage>(5000, _metaPubSub,
                                                    new OfflineAuthDataUpdateInProgressMessage(msg.SenderId));

                // ReaderName is derived from the stored instance id, not looked up in the live
                // card list as provisioning does.
                var offlineData = new OfflineAuthData()
                {
                    MobileDeviceName = pairSettings.MobileDeviceName,
                    Username = msg.Username,
                    Domain = msg.Domain,
                    Pin = msg.Pin,
                    VscName = pairSettings.VscName,
                    ReaderName = ReaderName.FromVscInstanceId(pairSettings.VscInstanceId),
                    CspName = pairSettings.CspName,
                };

                progressNotifier.Start();
                // SaveData is called without await, so progress messages run only around this
                // call. The offline id comes from the message, not from the pair's stored
                // OfflineId.
                _offlineAuthDataManager.SaveData(msg.OfflineId, offlineData, msg.HotpSecret, msg.CodeLength, msg.MaxCodesCount);
                progressNotifier.Stop();

                success = true;
                _log.LogInformation("Updated offline auth data");
            }
            catch (Exception e)
            {
                _log.LogError(e, "Exception while updating offline auth data");
                // The error notification is targeted at the login built from the message's domain
                // and user.
                var notification = ShowNotificationMessageFactory.GetErrorNotificationMessage(TranslationSource.Instance["Error.OfflineAuth.Title"], TranslationSource.Instance["Error.OfflineAuth.Message"], WindowsUsernameHelper.GetLoginFromDomainAndUser(msg.Domain, msg.Username));
                await _metaPubSub.Publish(notification);
            }

            var reply = new UpdateOfflineAuthDataMessageReply(
                msg.SenderId, msg.UpdateRequestId, success);
            await MetaPubSubUtils.SafePublish(_metaPubSub, reply);

            // Re-enabling happens one second after the reply on every path past the input checks,
            // undoing the DisableServerDisconnectMessage that LogonWithCert may have sent.
            await Task.Delay(1000);
            _log.LogInformation("Enabling server disconnect after updating offline auth data proc");
            await _metaPubSub.Publish(new EnableServerDisconnectMessage(true));
        }

        /// <summary>
        /// BLE variant of UpdateOfflineAuthData: SenderId is neither required nor echoed, no
        /// progress messages are sent, and server disconnect is not re-enabled afterwards.
        /// </summary>
        async Task UpdateOfflineAuthDataByBle(UpdateOfflineAuthDataByBleMessage msg)
        {
            _log.LogInformation("Received request to update offline auth data");
            CheckStringForNullOrEmpty(msg.UpdateRequestId, nameof(msg.UpdateRequestId));
            CheckStringForNullOrEmpty(msg.Pin, nameof(msg.Pin));
            CheckStringForNullOrEmpty(msg.Username, nameof(msg.Username));
            CheckStringForNullOrEmpty(msg.Domain, nameof(msg.Domain));

            bool success = false;
            try
            {
                var pairSettings = _plaSettingsManager.Settings.PasswordlessAuthPairSettings.FirstOrDefault(p =>
                        p.MobileDeviceId == msg.MobileDeviceId && p.UserName == msg.Username && p.DomainName == msg.Domain);
                if (pairSettings == null)
                    throw new PlaNotEnrolledException();

                var offlineData = new OfflineAuthData()
                {
                    MobileDeviceName = pairSettings.MobileDeviceName,
                    Username = msg.Username,
                    Domain = msg.Domain,
                    Pin = msg.Pin,
                    VscName = pairSettings.VscName,
                    ReaderName = ReaderName.FromVscInstanceId(pairSettings.VscInstanceId),
                    CspName = pairSettings.CspName,
                };

                _offlineAuthDataManager.SaveData(msg.OfflineId, offlineData, msg.HotpSecret, msg.CodeLength, msg.MaxCodesCount);

                success = true;
                _log.LogInformation("Updated offline auth data");
            }
            catch (Exception e)
            {
                _log.LogError(e, "Exception while updating offline auth data");
                var notification = ShowNotificationMessageFactory.GetErrorNotificationMessage(TranslationSource.Instance["Error.OfflineAuth.Title"], TranslationSource.Instance["Error.OfflineAuth.Message"], WindowsUsernameHelper.GetLoginFromDomainAndUser(msg.Domain, msg.Username));
                await _metaPubSub.Publish(notification);
            }

            var reply = new UpdateOfflineAuthDataByBleMessageReply(
                msg.UpdateRequestId, success);
            await MetaPubSubUtils.SafePublish(_metaPubSub, reply);
        }

        /// <summary>
        /// Removes a pair chosen by its Id, deleting the card first and then the offline data and
        /// settings entry. A missing Id only produces an error notification. A failed delete throws
        /// VscOperationFailedException and leaves the pair in settings.
        /// </summary>
        async Task DisablePasswordlessAuthorization(DisablePasswordlessAuthMessage msg)
        {
            var pair = _plaSettingsManager.Settings.PasswordlessAuthPairSettings.FirstOrDefault(p => p.Id == msg.ProvisioningPairId);
            if (pair == null)
            {
                _log.LogError("Failed to find provisioned pair specified by local user request");
                var notification = ShowNotificationMessageFactory.GetErrorNotificationMessage(TranslationSource.Instance["Error.DisablePasswordlessAuth.Title"], TranslationSource.Instance["Error.DisablePasswordlessAuth.Message"]);
                await _metaPubSub.Publish(notification);
                return;
            }

            _log.LogInformation($"Disabling passwordless authorization for {pair.VscName} as per local user request");

            await DeleteSmartcard(pair.VscInstanceId);
            await RemovePasswordlessAuthPair(pair.VscName);
        }

        /// <summary>
        /// Renews the certificate on an existing card. It needs the interlock and a matching token,
        /// finds the pair by mobile id and card name, checks the console user, and enrolls a new
        /// certificate with the PIN supplied in the message. A true reply is sent from inside the
        /// try; false replies and the Failed status come from the finally.
        /// </summary>
        async Task RenewVscAuth(RenewVscAuthMessage msg)
        {
            CheckStringForNullOrEmpty(msg.SenderId, nameof(msg.SenderId));
            CheckStringForNullOrEmpty(msg.RenewRequestId, nameof(msg.RenewRequestId));
            CheckStringForNullOrEmpty(msg.VscName, nameof(msg.VscName));
            CheckStringForNullOrEmpty(msg.Pin, nameof(msg.Pin));
            CheckStringForNullOrEmpty(msg.CertificateTemplateId, nameof(msg.CertificateTemplateId));
            CheckStringForNullOrEmpty(msg.CertificateConfig, nameof(msg.CertificateConfig));
            CheckStringForNullOrEmpty(msg.Token, nameof(msg.Token));


            if (Interlocked.CompareExchange(ref _provisionVscInterlock, 1, 0) == 0)
            {
                var errorCode = VscRenewErrorCode.Ok;
                string errorMessage = string.Empty;

                // Check if provisioning request is valid
                var pair = _plaSettingsManager.Settings.PasswordlessAuthPairSettings.FirstOrDefault(p =>
                    p.MobileDeviceId == msg.MobileDeviceId && p.VscName == msg.VscName);

                // The pair is looked up before the token check, and the finally publishes only
                // when a pair was found. An invalid token for an unknown card name therefore
                // produces no reply at all.
                try
                {
                    using var progressNotifier = new ProgressNotifier<ProvisioningInProgressMessage>(5000, _metaPubSub, new ProvisioningInProgressMessage(msg.SenderId));

                    if (msg.Token != _provisioningTokenProvider.ProvisioningToken)
                    {
                        _log.LogError("Invalid token received");
                        errorCode = VscRenewErrorCode.InvalidToken;
                        return;
                    }
                    _provisioningTokenProvider.GenerateNewProvisioningToken();

                    // Checked after the token has been consumed, so a request naming an unknown
                    // card still uses up the token.
                    if (pair == null)
                    {
                        _log.LogError("Failed to find VSC with name specified by mobile authenticator request");
                        errorCode = VscRenewErrorCode.NotEnrolled;
                        return;
                    }

                    if (_workstationHelper.GetConsoleSessionId() is not uint consoleSessionId || _workstationHelper.GetSessionName(consoleSessionId) != pair.UserName)
                    {
                        _log.LogError("Current session user name doesn't match main user name specified for PLA");
                        errorCode = VscRenewErrorCode.InvalidUsername;
                        return;
                    }

                    _log.LogInformation("Renewing passwordless authorization for " + pair.UserName);
                    progressNotifier.Start();

                    _log.LogInformation("Enrolling VSC certificate");
                    await PublishRenewStatusChange(pair.UserName, VscRenewStatus.RequestingCertificate);
                    var proc = new EnrollCertificateProc(_metaPubSub, _log);
                    // Unlike provisioning, the reader name comes from ReaderName.FromVscInstanceId
                    // and the PIN from the message, because the stored pair holds no PIN.
                    await proc.Run(pair.UserName, pair.CspName, ReaderName.FromVscInstanceId(pair.VscInstanceId), msg.Pin, msg.CertificateTemplateId, msg.CertificateConfig, 120_000);
                    await PublishRenewStatusChange(pair.UserName, VscRenewStatus.Finished);

                    var reply = new RenewVscAuthMessageReply(
                        msg.SenderId, msg.RenewRequestId, true);
                    await MetaPubSubUtils.SafePublish(_metaPubSub, reply);
                }
                catch (CertificateEnrollmentCOMException e)
                {
                    _log.LogError(e, "Certificate enrollment COM exception while renewing Vsc auth");
                    errorCode = VscRenewErrorCode.CertEnrollmentFailed;
                    errorMessage = e.HexErrorCode;
                }
                catch (CertificateEnrollmentException e)
                {
                    _log.LogError(e, "Certificate enrollment exception while renewing Vsc auth");
                    errorCode = VscRenewErrorCode.CertEnrollmentFailed;
                    if (e.ErrorCode == EnrollCertificateErrorCode.UnknownError
                        && !string.IsNullOrEmpty(e.ErrorMessage))
                    {
                        errorMessage = string.Format(TranslationSource.Instance["PasswordlethAuth.Error.CertEnrollmentFailed"], e.ErrorMessage);
                    }
                    else
                    {
                        errorMessage = e.ErrorCode.ToString();
                    }
                }
                finally
                {
                    // Only the two enrollment exceptions are caught above. Any other exception
                    // leaves the method after this finally with errorCode still Ok, so only
                    // NotRunning is published before it propagates.
                    if (pair != null)
                    {
                        if (errorCode != VscRenewErrorCode.Ok)
                        {
                            _log.LogInformation($"Exiting with error code: {errorCode}");
                            var reply = new RenewVscAuthMessageReply(
                                msg.SenderId, msg.RenewRequestId, false);
                            await MetaPubSubUtils.SafePublish(_metaPubSub, reply);
                            await PublishRenewStatusChange(pair.UserName, VscRenewStatus.Failed, errorMessage);
                        }
                        await PublishRenewStatusChange(pair.UserName, VscRenewStatus.NotRunning);
                    }
                    Interlocked.Exchange(ref _provisionVscInterlock, 0);
                }
            }
        }


        /// <summary>
        /// Renewal for cards whose certificate is issued by the mobile. A new CSR is made on the
        /// existing card and sent with the tenant id to the mobile, then the returned CA and card
        /// certificates are imported and enrolled. Error handling follows RenewVscAuth, with added
        /// codes for missing configuration and an unresponsive mobile.
        /// </summary>
        async Task RenewEntraIdVscAuth(RenewEntraIdVscAuthMessage msg)
        {
            CheckStringForNullOrEmpty(msg.SenderId, nameof(msg.SenderId));
            CheckStringForNullOrEmpty(msg.RenewRequestId, nameof(msg.RenewRequestId));
            CheckStringForNullOrEmpty(msg.VscName, nameof(msg.VscName));
            CheckStringForNullOrEmpty(msg.Pin, nameof(msg.Pin));
            CheckStringForNullOrEmpty(msg.Token, nameof(msg.Token));


            if (Interlocked.CompareExchange(ref _provisionVscInterlock, 1, 0) == 0)
            {
                var errorCode = VscRenewErrorCode.Ok;
                string errorMessage = string.Empty;

                // Check if provisioning request is valid
                var pair = _plaSettingsManager.Settings.PasswordlessAuthPairSettings.FirstOrDefault(p =>
                    p.MobileDeviceId == msg.MobileDeviceId && p.VscName == msg.VscName);

                try
                {
                    using var progressNotifier = new ProgressNotifier<ProvisioningInProgressMessage>(5000, _metaPubSub, new ProvisioningInProgressMessage(msg.SenderId));

                    if (msg.Token != _provisioningTokenProvider.ProvisioningToken)
                    {
                        _log.LogError("Invalid token received");
                        errorCode = VscRenewErrorCode.InvalidToken;
                        return;
                    }

                    _provisioningTokenProvider.GenerateNewProvisioningToken();

                    if (pair == null)
                    {
                        _log.LogError("Failed to find VSC with name specified by mobile authenticator request");
                        errorCode = VscRenewErrorCode.NotEnrolled;
                        return;
                    }

                    if ((await _metaPubSub.Process<GetUserPrincipalNameMessage, GetUserPrincipalNameMessageReply>(new GetUserPrincipalNameMessage(pair.UserName))).UserPrincipalName != pair.UserName)
                    {
                        _log.LogError("Current session user principal name doesn't match main user name specified for PLA");
                        errorCode = VscRenewErrorCode.InvalidUsername;
                        return;
                    }

                    _log.LogInformation("Renewing passwordless authorization for " + pair.UserName);
                    progressNotifier.Start();

                    _log.LogInformation("Enrolling VSC certificate");
                    await PublishRenewStatusChange(pair.UserName, VscRenewStatus.RequestingCertificate);
                    var createCertRequestProc = new CreateEntraIdLogonCSRProc(_metaPubSub, _log);
                    string csr = await createCertRequestProc.Run(pair.UserName, pair.CspName, ReaderName.FromVscInstanceId(pair.VscInstanceId), msg.Pin, 120_000);

                    // A null CSR is raised as NullReferenceException carrying a translated text,
                    // which the catch below shows as a notification.
                    if (csr == null)
                    {
                        throw new NullReferenceException(TranslationSource.Instance["Error.RenewEntraIdVscAuth.Csr.Message"]);
                    }

                    string tenantId = (await _metaPubSub.Process<GetTenantIdMessage, GetTenantIdMessageReply>(new GetTenantIdMessage(pair.UserName))).TenantId;
                    _log.LogInformation($"Retrieved tenantId - {tenantId}");

                    if (string.IsNullOrEmpty(tenantId))
                    {
                        throw new SolriRio.Common.Modules.VscAuth.Exceptions.GettingEntraIdConfigurationsException();
                    }

                    // Unlike provisioning, this request is addressed to msg.SenderId, not to a
                    // mobile device id field.
                    var createCertReply = await SendRequestAndAwaitResponseAsync<CreateCertificateForEntraIdMessage, CreateCertificateForEntraIdMessageReply>(new CreateCertificateForEntraIdMessage(msg.SenderId, tenantId, csr));

                    CertificateUtils.ImportCertificate(createCertReply.CaPublicCertificate, StoreName.Root, StoreLocation.LocalMachine);

                    var enrollCertProc = new EntraIdEnrollCertificateProc(_metaPubSub, _log);
                    await enrollCertProc.Run(createCertReply.Certificate);

                    await PublishRenewStatusChange(pair.UserName, VscRenewStatus.Finished);
                    await MetaPubSubUtils.SafePublish(_metaPubSub, new RenewVscAuthMessageReply(
                        msg.SenderId, msg.RenewRequestId, true));
                }
                catch (CertificateEnrollmentCOMException e)
                {
                    _log.LogError(e, "Certificate enrollment COM exception while renewing Vsc auth");
                    errorCode = VscRenewErrorCode.CertEnrollmentFailed;
                    errorMessage = e.HexErrorCode;
                }
                catch (CertificateEnrollmentException e)
                {
                    _log.LogError(e, "Certificate enrollment exception while renewing Vsc auth");
                    errorCode = VscRenewErrorCode.CertEnrollmentFailed;
                    if (e.ErrorCode == EnrollCertificateErrorCode.UnknownError
                        && !string.IsNullOrEmpty(e.ErrorMessage))
                    {
                        errorMessage = string.Format(TranslationSource.Instance["PasswordlethAuth.Error.CertEnrollmentFailed"], e.ErrorMessage);
                    }
                    else
                    {
                        errorMessage = e.ErrorCode.ToString();
                    }
                }
                catch (SolriRio.Common.Modules.VscAuth.Exceptions.GettingEntraIdConfigurationsException e)
                {
                    _log.LogError(e, "Getting Entra Id Exception while renewing Vsc auth");
                    errorCode = VscRenewErrorCode.GettingConfigurations;
                    errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.GettingConfigurations"];
                }
                catch (MobileDoesntResponseException e)
                {
                    _log.LogError(e, "Mobile doesnt response Exception while renewing Vsc auth");
                    errorCode = VscRenewErrorCode.MobileDoesntResponse;
                    errorMessage = TranslationSource.Instance["PasswordlethAuth.Error.MobileDoesntResponse"];
                }
                catch (NullReferenceException e)
                {
                    // This path leaves errorCode at Ok, so the finally publishes only NotRunning,
                    // with no false reply and no Failed status.
                    var notification = ShowNotificationMessageFactory.GetErrorNotificationMessage(TranslationSource.Instance["Error.RenewEntraIdVscAuth.Title"], e.Message, pair?.UserName);
                    await _metaPubSub.Publish(notification);
                }
                finally
                {
                    if (pair != null)
                    {
                        if (errorCode != VscRenewErrorCode.Ok)
                        {
                            _log.LogInformation($"Exiting with error code: {errorCode}");
                            await MetaPubSubUtils.SafePublish(_metaPubSub, new RenewVscAuthMessageReply(msg.SenderId, msg.RenewRequestId, false));
                            await PublishRenewStatusChange(pair.UserName, VscRenewStatus.Failed, errorMessage);
                        }
                        await PublishRenewStatusChange(pair.UserName, VscRenewStatus.NotRunning);
                    }
                    Interlocked.Exchange(ref _provisionVscInterlock, 0);
                }
            }
        }

        async Task PublishRenewStatusChange(string username, VscRenewStatus status, string message = "")
        {
            _log.LogInformation($"Renew status for {username} changed to {status} {message}");
            await MetaPubSubUtils.SafePublish(_metaPubSub, new RenewStatusChangedMessage(username, status, message));
        }

        /// <summary>
        /// Whitespace-only text is rejected as well as null and empty. Every case throws
        /// ArgumentNullException carrying the parameter name.
        /// </summary>
        private static void CheckStringForNullOrEmpty(string parameter, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameter))
                throw new ArgumentNullException(parameterName);
        }

        /// <summary>
        /// Deletes the card, then refreshes the limit flag and the primary key; the refresh runs
        /// only after a successful delete. COM failures are logged and rethrown as
        /// VscOperationFailedException with the original as the inner exception.
        /// </summary>
        async Task DeleteSmartcard(string vscInstanceId)
        {
            try
            {
                await _vscManager.DeleteSmartcard(vscInstanceId);
                UpdatePLALimit();
                UpdatePrimaryKey();
                _log.LogInformation("VSC instance disabled");
            }
            catch (COMException e)
            {
                // X8 prints the code as eight upper-case hex digits; for example, -1 becomes
                // 0xFFFFFFFF.
                _log.LogError($"Failed to delete VSC instance. Error code: 0x{e.ErrorCode:X8}");
                throw new VscOperationFailedException(
                    "Failed to delete VSC instance: " + e.Message, e);
            }
        }

        /// <summary>
        /// Removes every trace of a pair by card name: its offline data, its settings entry, then
        /// notifies subscribers.
        /// </summary>
        async Task RemovePasswordlessAuthPair(string vscName)
        {
            // This must come first, because RemoveOfflineAuthData finds OfflineId values by
            // looking up pairs with this card name, and the filter below removes those pairs.
            RemoveOfflineAuthData(vscName);
            var settings = _plaSettingsManager.Settings;

            // Every pair with this card name is dropped, not just the first. With no match the
            // array is unchanged, but it is still saved and ProvisionedPairsChangedMessage is
            // still published.
            settings.PasswordlessAuthPairSettings = settings.PasswordlessAuthPairSettings
                .Where(s => s.VscName != vscName)
                .ToArray();
            _plaSettingsManager.SaveSettings(settings);

            await MetaPubSubUtils.SafePublish(_metaPubSub, new ProvisionedPairsChangedMessage());
        }

        /// <summary>
        /// Replies with the Id and device name of every pair whose user and domain match exactly;
        /// with no match the reply carries an empty array.
        /// </summary>
        async Task GetProvisionedPairs(GetProvisionedPairsMessage msg)
        {
            var pairs = _plaSettingsManager.Settings.PasswordlessAuthPairSettings
                .Where(s => s.UserName == msg.UserName && s.DomainName == msg.DomainName)
                .Select(s => new ProvisionedPair(s.Id, s.MobileDeviceName))
                .ToArray();

            var reply = new GetProvisionedPairsMessageReply(msg.UserName, msg.DomainName, pairs);
            await MetaPubSubUtils.SafePublish(_metaPubSub, reply);
        }

        /// <summary>
        /// The query is deferred, so it reads the current settings when the loop runs, and
        /// ClearData is called once for each matching pair's OfflineId.
        /// </summary>
        void RemoveOfflineAuthData(string vscName)
        {
            var pairsToDelete = _plaSettingsManager.Settings.PasswordlessAuthPairSettings
                .Where(s => s.VscName == vscName);

            foreach (var pairSettings in pairsToDelete)
            {
                _offlineAuthDataManager.ClearData(pairSettings.OfflineId);
            }
        }

        /// <summary>
        /// Produces 24 random bytes from the system cryptographic generator, passed unchanged as
        /// the card's admin key.
        /// </summary>
        static byte[] GetRandomAdminKey()
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] data = new byte[24];
                rng.GetBytes(data);
                return data;
            }
        }

        /// <summary>
        /// Encoded as ASCII so each character becomes one byte. Provisioning can then turn the
        /// bytes back into the same string with Encoding.ASCII.GetString, provided the generated
        /// characters are ASCII.
        /// </summary>
        static byte[] GetRandomPin()
        {
            var pin = PasswordGenerator.GeneratePassword(16, 4);
            return Encoding.ASCII.GetBytes(pin);
        }

        /// <summary>
        /// Appends without checking for duplicates, since provisioning checks for them earlier.
        /// Subscribers are told through ProvisionedPairsChangedMessage after the save.
        /// </summary>
        async Task SavePasswordlessAuthPair(PasswordlessAuthPairSettings pair)
        {
            var settings = _plaSettingsManager.Settings;

            settings.PasswordlessAuthPairSettings = settings.PasswordlessAuthPairSettings
                .ToList()
                .Append(pair)
                .ToArray();

            _plaSettingsManager.SaveSettings(settings);

            await MetaPubSubUtils.SafePublish(_metaPubSub, new ProvisionedPairsChangedMessage());
        }

        async Task PublishProvisioningStatusChange(string username, VscProvisioningStatus status, string message = "")
        {
            _log.LogInformation($"Provisioning status for {username} changed to {status} {message}");
            await MetaPubSubUtils.SafePublish(_metaPubSub, new ProvisioningStatusChangedMessage(username, status, message));
        }

        /// <summary>
        /// Creates the card and refreshes the limit flag and primary key before returning, so the
        /// first card causes a primary key to be created when none exists. COM failures become
        /// VscOperationFailedException and skip the refresh.
        /// </summary>
        async Task<CreateSmartcardOutput> CreateSmartcard(string vscName, byte[] adminKey, byte[] pin)
        {
            try
            {
                var result = await _vscManager.CreateSmartcard(vscName, adminKey, pin);
                UpdatePLALimit();
                UpdatePrimaryKey();
                _log.LogInformation("VSC instance created");
                return result;
            }
            catch (COMException e)
            {
                _log.LogError($"Failed to create VSC instance. Error code: 0x{e.ErrorCode:X8}");
                throw new VscOperationFailedException(
                    "Failed to create VSC instance: " + e.Message, e);
            }
        }

        /// <summary>
        /// PLALimitReached is true only when the list has exactly 9 cards, the same test
        /// provisioning uses to refuse a new card.
        /// </summary>
        void UpdatePLALimit()
        {
            _serviceProperties.PLALimitReached = _vscManager.GetVscList().Count() == 9;
        }

        /// <summary>
        /// Computed only in the constructor. TpmEnabled is true only when the major version is 2
        /// and the TPM is installed, activated, enabled and owned.
        /// </summary>
        void UpdateTpmState()
        {
            var tpmState = _workstationHelper.GetTpmState();
            _serviceProperties.TpmEnabled = tpmState.SpecVersion.Major == 2 && tpmState.IsInstalled && tpmState.IsActivated && tpmState.IsEnabled && tpmState.IsOwned;
        }

        /// <summary>
        /// Keeps one rule: a TPM primary key exists while at least one card exists, and is deleted
        /// once none remain. With one card and no handle, a key is created; with no cards and a
        /// handle, the key is deleted. Errors are logged and swallowed, so card creation and
        /// deletion still complete if this fails.
        /// </summary>
        void UpdatePrimaryKey()
        {
            try
            {
                if (_vscManager.GetVscList().Any())
                {
                    if (_tpmPrimaryKeyManager.GetPrimaryKeyHandle() == null)
                    {
                        _log.LogInformation("Creating new persistent key");
                        _tpmPrimaryKeyManager.CreateAndSavePrimaryKey();
                        _log.LogInformation("Created new persistent key");
                    }
                }
                else
                {
                    if (_tpmPrimaryKeyManager.GetPrimaryKeyHandle() != null)
                    {
                        _tpmPrimaryKeyManager.DeletePrimaryKey();
                        _log.LogInformation("Deleted persistent key");
                    }
                }
            }
            catch (Exception e)
            {
                _log.LogWarning("Persistent key update failed");
                _log.LogError(e, "Error happened when updating primary key");
            }
        }

        /// <summary>
        /// Each request issues a new token and invalidates the previous one, so only the most
        /// recently published token passes the checks in the provisioning and renewal handlers.
        /// </summary>
        async Task GetProvisioningToken(GetProvisioningTokenMessage message)
        {
            string token = _provisioningTokenProvider.GenerateNewProvisioningToken();
            await MetaPubSubUtils.SafePublish(_metaPubSub, new GetProvisioningTokenMessageReply(token));
        }

        /// <summary>
        /// Sends a request over pub/sub with 5000 as the timeout argument and turns
        /// TimeoutException into MobileDoesntResponseException; other exceptions pass through
        /// unchanged.
        /// </summary>
        async Task<TResponse> SendRequestAndAwaitResponseAsync<TMessage, TResponse>(TMessage message)
        {
            try
            {
                return await _metaPubSub.Process<TMessage, TResponse>(message, 5000);
            }
            catch (TimeoutException)
            {
                throw new MobileDoesntResponseException();
            }
        }
    }
}
