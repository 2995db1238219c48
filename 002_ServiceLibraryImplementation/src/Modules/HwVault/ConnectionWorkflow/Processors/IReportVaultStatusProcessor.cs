/*
 * Contract for reporting a vault session's status to the server, either at connect time or after a
 * lock is triggered. The verdict enum separates an accepted or rejected report from a report that
 * got no verdict.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Device;
using SolriRio.Common.Utils;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Models.Response;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

enum HwVaultStatusReportMode
{
    ConnectTime,
    LockTriggered,
}

enum HwVaultStatusReportVerdict
{
    Accepted,
    Rejected,
    NoVerdict,
}

interface IReportVaultStatusProcessor
{
    Task<HwVaultStatusReportOutcome> ReportAsync(
        IHwVaultDevice session,
        HwVaultStatusReportMode mode,
        CancellationToken ct);
}
