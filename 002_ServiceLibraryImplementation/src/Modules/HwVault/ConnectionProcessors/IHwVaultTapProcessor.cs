/*
 * Contract for a tap processor that can only be started and stopped.
 */
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;

interface IHwVaultTapProcessor
{
    void Start();

    void Stop();
}
