using SolriRio.Common.Audit;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using ServiceLibrary.Implementation.ServerCommunication.Models.Response;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.ServerCommunication
{
    /// <summary>
    /// Most calls take serverUrl per call rather than holding one, so a vault's own server and the
    /// workstation's can both be reached. The firmware and certificate calls take no URL.
    /// </summary>
    internal interface IWebApiClient
    {
        /// <summary>
        /// Posts <paramref name="events"/> to the server under
        /// <paramref name="authToken"/>. True means the server accepted them; false means nothing was
        /// delivered and the caller should try again later. Safe to re-send: every event carries its
        /// own id and the server ignores ids it has already stored
        /// </summary>
        Task<bool> SendEventsAsync(string serverUrl, WorkstationEventRequest[] events, string authToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike the vault calls, this takes no auth token.
        /// </summary>
        Task RegisterWorkstationRequest(string serverUrl, WorkstationSignUpRequest workstationSignUpRequest);

        /// <summary>
        /// Neither this nor GetTokenRequest takes an auth token; the challenge comes back as a
        /// plain string.
        /// </summary>
        Task<string> GetChallengeRequest(string serverUrl);

        /// <summary>
        /// It returns the token as a string, which is what the vault and event calls take as
        /// authToken.
        /// </summary>
        Task<string> GetTokenRequest(string serverUrl, WorkstationJwtRequest workstationJwtRequest);

        /// <summary>
        /// Asks the server how this client stands against its version policy. The response carries
        /// the server's own release timestamps, so the comparison is run by whichever side actually
        /// has two dates to take the difference between
        /// </summary>
        Task<VersionCompatibilityResponse> GetVersionCompatibilityAsync(string serverUrl, string currentVersion);

        /// <summary>
        /// Fetches the directory's issuing certificate, the root of the real chain that the
        /// attestation material of a device seven or later is verified against
        /// </summary>
        Task<byte[]?> DownloadDeviceIssuingCertificateAsync();

        /// <summary>
        /// Returns the released firmwares for a hardware model, newest first. Empty when none
        /// match - which is an answer, not an error
        /// </summary>
        Task<IReadOnlyList<FirmwareSummary>> GetAvailableFirmwaresAsync(string modelCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads the image for one firmware version. Returns null when it cannot be obtained -
        /// a missing artifact and a failed download look the same from here, and the caller's
        /// answer is the same: nothing to install right now
        /// </summary>
        Task<byte[]?> DownloadFirmwareAsync(string firmwareId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Pulls the server's overview for a vault: what is assigned, when it was last seen, and
        /// how the entry is billed. Null when the server has no assignment
        /// </summary>
        Task<HardwareVaultOverview?> GetVaultOverviewAsync(string serverUrl, string serialNumber, string authToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reading does not consume the queue; a task leaves only through DeleteVaultTaskAsync,
        /// which follows the vault's confirmation that it applied.
        /// </summary>
        Task<IReadOnlyList<HardwareVaultTaskResponse>> GetVaultTasksAsync(string serverUrl, string serialNumber, string authToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// A task is keyed by both the vault serial and its own task id.
        /// </summary>
        Task DeleteVaultTaskAsync(string serverUrl, string serialNumber, string taskId, string authToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// The bind grant value is returned as the raw JSON string of the grant object - the desktop
        /// relays it whole, so this client does not model its fields
        /// </summary>
        Task<string> RequestBindGrantAsync(string serverUrl, string serialNumber, uint deviceEpoch, string authToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// The receipt travels as base64 text, like the status data in ReportVaultStatusAsync.
        /// </summary>
        Task SubmitBindReceiptAsync(string serverUrl, string serialNumber, string receiptBase64, string authToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes the serialized vault status through to the server. The server keeps the record and
        /// nothing else from it - it is not a credential and no signature checks it, so there is
        /// nothing here to verify and nothing to render back from whatever this returns
        /// </summary>
        Task ReportVaultStatusAsync(string serverUrl, string serialNumber, string dataBase64, string authToken, CancellationToken cancellationToken = default);

        /// <summary>
        /// The profile of the calling workstation: what the server has for it and whether a newer one
        /// is waiting. Read on startup and cached, so it carries the cache time the caller needs to
        /// tell how long the answer has stood
        /// </summary>
        Task<WorkstationProfileSummary> GetWorkstationProfileAsync(string serverUrl, string authToken, CancellationToken cancellationToken = default);
    }
}
