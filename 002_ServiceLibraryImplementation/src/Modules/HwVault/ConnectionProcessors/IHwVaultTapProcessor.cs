using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Hes;
using ServiceLibrary.Implementation.Modules.Hes.Messages;
using ServiceLibrary.Implementation.Modules.Services.Messages;
using ServiceLibrary.Implementation.ServerCommunication.HwVaultConnect;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

/// <summary>
/// Handles taps on the reader.
/// </summary>
interface IHwVaultTapProcessor
{
    void Start();

    void Stop();
}
