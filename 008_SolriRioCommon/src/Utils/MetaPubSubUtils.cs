/*
 * Extension helpers that keep publishing and message handling from throwing into the caller.
 * Publish failures are caught and logged only when a logger is given. Handlers can be wrapped to
 * log their exceptions, to run detached on the thread pool, or both. GetSafeAsyncHandler applies
 * both wrappers in that order.
 */
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace SolriRio.Common.Utils
{
    public static class MetaPubSubUtils
    {
        public static async Task SafePublish<TMessage>(this IMetaPubSub metaPubSub, TMessage message, ILogger logger = null)
        {
            try
            {
                await metaPubSub.Publish(message);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error happened on message publishing by MetaPubSub");
            }
        }

        public static async Task SafePublishOnServer<TMessage>(this IPubSubPipeClient pipeClient, TMessage message, ILogger logger = null)
        {
            try
            {
                await pipeClient.PublishOnServer(message);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error happened on message publishing on server by PubSubPipeClient");
            }
        }

        public static Func<T, Task> GetSafeHandler<T>(Func<T, Task> handler, ILogger logger = null)
        {
            // The returned delegate finishes normally even when the wrapped handler throws, so the
            // caller cannot tell success from logged failure.
            return async arg =>
            {
                try
                {
                    await handler(arg);
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Error happened on message handling by MetaPubSub");
                }
            };
        }

        public static Func<T, Task> GetAsyncHandler<T>(Func<T, Task> handler)
        {
            return arg =>
            {
#pragma warning disable CS4014
                // Task will not await, but will be executed in background on thread pool
                Task.Run(async () => await handler(arg));
#pragma warning restore CS4014

                // Returns at once, so the caller does not wait for the handler and never observes
                // its exceptions.
                return Task.CompletedTask;
            };
        }

        public static Func<T, Task> GetSafeAsyncHandler<T>(Func<T, Task> handler, ILogger logger = null)
        {
            Func<T, Task> safeHandler = GetSafeHandler(handler, logger);
            // Wrapping with the safe handler first means exceptions inside the detached task are
            // logged rather than lost.
            return GetAsyncHandler(safeHandler);
        }
    }
}
