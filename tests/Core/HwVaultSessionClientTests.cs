/*
 * Puts a MetaPubSub bus behind a named pipe server and an HwVaultSessionClient on a pipe client; a
 * handler on the bus answers storage reads. The test checks that replies are matched by their
 * correlation context, that a call with no handler ends in a Timeout failure result, and that
 * cancellation throws.
 */
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault.IPC;
using SolriRio.Core.Modules.HwVault;

namespace Security.Tests.Core;

public class HwVaultSessionClientTests
{
    [Fact]
    public async Task A_vault_rpc_takes_the_reply_with_its_own_correlation_id_and_times_out_without_one()
    {
        // A unique pipe name per run.
        string pipe = "test-" + Guid.NewGuid().ToString("N");
        var serviceBus = new MetaPubSub();
        serviceBus.Subscribe<HwVaultIpcStorageReadRequest>(async request =>
        {
            // Another call's reply comes first; it must not complete this one.
            await serviceBus.Publish(new HwVaultIpcStorageReadReply(new HwVaultIpcRpcContext(Guid.NewGuid(), 2), HwVaultIpcRpcResult<byte[]>.Ok(new byte[] { 0 })));
            // The reply echoes table and record, so a read of (4, 9) returns {4, 9}.
            await serviceBus.Publish(new HwVaultIpcStorageReadReply(request.Context,
                HwVaultIpcRpcResult<byte[]>.Ok(new[] { request.TableId, (byte)request.RecordId })));
        });
        using var server = new PubSubPipeServer(serviceBus);
        server.StartServer(pipe);
        using var pipeClient = new PubSubPipeClient(pipe);
        await pipeClient.ConnectToServer(10000);

        // Each call waits at most 500 ms for its reply.
        var client = new HwVaultSessionClient("vault-1", new HwVaultIpcRpcPendingOperations(pipeClient, TimeSpan.FromMilliseconds(500)));
        var read = await client.StorageReadAsync(4, 9);
        Assert.True(read.IsSuccess);
        Assert.Equal(new byte[] { 4, 9 }, read.Value);

        // No logout handler is subscribed, so the call returns a failure after 500 ms instead of
        // throwing.
        var logout = await client.LogoutAsync();
        Assert.False(logout.IsSuccess);
        Assert.Equal(HwVaultIpcErrorCode.Timeout, logout.Failure!.Code);

        using var cancelled = new CancellationTokenSource(50);
        // The 50 ms token fires before the 500 ms timeout, and cancellation throws rather than
        // returning a failure.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SyncTimeAsync(cancelled.Token));
    }
}
