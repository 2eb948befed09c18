/*
 * Runs asynchronous operations one at a time. Each EnqueueAsync overload waits for the single slot
 * of a shared semaphore, then awaits the caller's task. It frees the slot in a finally block, so a
 * failing task still lets the next caller in. WaitAsync returns once the slot can be taken, then
 * frees it at once.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Evvirel
{
    public class AsyncTaskQueue
    {
        private readonly SemaphoreSlim _semaphore;

        public AsyncTaskQueue()
        {
            // An initial count of one means at most one generated task is being awaited at any
            // moment.
            _semaphore = new SemaphoreSlim(1);
        }

        public async Task<T> EnqueueAsync<T>(Func<Task<T>> taskGenerator)
        {
            await _semaphore.WaitAsync();
            try
            {
                // The generator runs only after the slot is held, so its work starts in turn
                // rather than at enqueue time.
                return await taskGenerator.Invoke();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task EnqueueAsync(Func<Task> taskGenerator)
        {
            await _semaphore.WaitAsync();
            try
            {
                await taskGenerator.Invoke();
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task WaitAsync()
        {
            await _semaphore.WaitAsync();
            _semaphore.Release();
        }
    }
}
