// Stand-in for Meta.Lib's in-process message bus, written from this product's callers:
// delivery by the message's exact runtime type, handlers run in subscription order and awaited,
// request/reply by reply type. Not the library's own code.
using Meta.Lib.Exceptions;

namespace Meta.Lib.Modules.PubSub
{
    public class PubSubOptions
    {
        /// <summary>With no subscriber at all (local or across the pipe), Publish throws NoSubscribersException.</summary>
        public bool DeliverAtLeastOnce { get; set; }
    }

    public interface IMetaPubSub
    {
        void Subscribe<TMessage>(Func<TMessage, Task> handler, Predicate<TMessage>? match = null);
        void Unsubscribe<TMessage>(Func<TMessage, Task> handler);
        Task Publish<TMessage>(TMessage message, PubSubOptions? options = null);
        Task<TResponse> Process<TMessage, TResponse>(TMessage message, int responseTimeoutMs = 5000, PubSubOptions? options = null);
    }

    public class MetaPubSub : IMetaPubSub
    {
        private sealed record Subscription(Delegate Handler, Func<object, bool> Matches, Func<object, Task> Invoke);

        private readonly object _gate = new();
        private readonly Dictionary<Type, List<Subscription>> _subscriptions = new();

        public void Subscribe<TMessage>(Func<TMessage, Task> handler, Predicate<TMessage>? match = null)
        {
            ArgumentNullException.ThrowIfNull(handler);
            Add(typeof(TMessage), handler, m => match is null || match((TMessage)m), m => handler((TMessage)m));
        }

        public void Unsubscribe<TMessage>(Func<TMessage, Task> handler) => Remove(typeof(TMessage), handler);

        public Task Publish<TMessage>(TMessage message, PubSubOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(message);
            return PublishObject(message, options);
        }

        public async Task<TResponse> Process<TMessage, TResponse>(TMessage message, int responseTimeoutMs = 5000, PubSubOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(message);
            return (TResponse)await ProcessObject(message, typeof(TResponse), responseTimeoutMs, options);
        }

        internal void Add(Type type, Delegate handler, Func<object, bool> matches, Func<object, Task> invoke)
        {
            lock (_gate)
            {
                if (!_subscriptions.TryGetValue(type, out var list))
                    _subscriptions[type] = list = new List<Subscription>();
                // The same delegate subscribed twice is delivered to once.
                if (!list.Any(s => s.Handler.Equals(handler)))
                    list.Add(new Subscription(handler, matches, invoke));
            }
        }

        internal void Remove(Type type, Delegate handler)
        {
            lock (_gate)
            {
                if (_subscriptions.TryGetValue(type, out var list))
                    list.RemoveAll(s => s.Handler.Equals(handler));
            }
        }

        /// <summary>Returns after every matching handler ran; their failures come back together.</summary>
        internal async Task PublishObject(object message, PubSubOptions? options)
        {
            Subscription[] targets;
            lock (_gate)
            {
                targets = _subscriptions.TryGetValue(message.GetType(), out var list) ? list.ToArray() : [];
            }
            if (targets.Length == 0 && options?.DeliverAtLeastOnce == true)
                throw new NoSubscribersException($"No subscribers for {message.GetType().Name}.");

            List<Exception>? errors = null;
            foreach (var subscription in targets)
            {
                try
                {
                    if (subscription.Matches(message))
                        await subscription.Invoke(message);
                }
                catch (Exception ex)
                {
                    (errors ??= new()).Add(ex);
                }
            }
            if (errors is not null)
                throw new AggregateException(errors);
        }

        /// <summary>Listens for the reply type before publishing; the first reply wins.</summary>
        internal async Task<object> ProcessObject(object message, Type responseType, int responseTimeoutMs, PubSubOptions? options)
        {
            var reply = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            Func<object, Task> handler = r => { reply.TrySetResult(r); return Task.CompletedTask; };
            Add(responseType, handler, _ => true, handler);
            try
            {
                await PublishObject(message, options);
                return await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(responseTimeoutMs));
            }
            finally
            {
                Remove(responseType, handler);
            }
        }
    }
}

namespace Meta.Lib.Exceptions
{
    public class NoSubscribersException : Exception
    {
        public NoSubscribersException(string message) : base(message) { }
    }
}

namespace Meta.Lib.Utils
{
    public static class DotNetUtils
    {
        /// <summary>The task's result, or TimeoutException when it takes longer than the time given.</summary>
        public static Task<T> TimeoutAfter<T>(Task<T> task, int millisecondsTimeout)
            => task.WaitAsync(TimeSpan.FromMilliseconds(millisecondsTimeout));
    }
}
