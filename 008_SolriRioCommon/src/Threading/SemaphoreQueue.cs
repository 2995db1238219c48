/*
 * Counts free slots under one lock and queues a completion source for each waiter that finds none.
 * Release hands its slot straight to the oldest queued waiter, or else returns it to the count.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Common.Threading
{
    /// <summary>
    /// An async semaphore that lets its waiters in in the order they came (first in, first out).
    /// </summary>
    public sealed class SemaphoreQueue
    {
        private readonly object _gate = new object();
        private readonly Queue<TaskCompletionSource<bool>> _waiters = new Queue<TaskCompletionSource<bool>>();
        private readonly int _maxCount;
        private int _count;

        public SemaphoreQueue(int initialCount, int maxCount)
        {
            _count = initialCount;
            _maxCount = maxCount;
        }

        public Task WaitAsync()
        {
            lock (_gate)
            {
                // A free slot is taken at once only when nobody is queued, so a newcomer never
                // overtakes an earlier waiter.
                if (_count > 0 && _waiters.Count == 0)
                {
                    _count--;
                    return Task.CompletedTask;
                }
                var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _waiters.Enqueue(waiter);
                return waiter.Task;
            }
        }

        public void Release()
        {
            lock (_gate)
            {
                // With counts 1 and 1: A takes the slot and B queues. A's release completes B and
                // leaves the count at 0. B's release raises it to 1, and a third release throws.
                if (_waiters.Count > 0)
                    _waiters.Dequeue().SetResult(true);
                else if (_count < _maxCount)
                    _count++;
                else
                    throw new SemaphoreFullException();
            }
        }
    }
}
