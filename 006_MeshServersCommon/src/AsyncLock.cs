using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeshServersCommon
{
    /// <summary>
    /// A lock that can be awaited: one holder at a time, released when the object that LockAsync
    /// returns is disposed.
    /// </summary>
    public class AsyncLock
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync()
        {
            await semaphore.WaitAsync().ConfigureAwait(false);
            return new Releaser(semaphore);
        }

        private class Releaser : IDisposable
        {
            private SemaphoreSlim semaphore;

            public Releaser(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose()
            {
                // A second Dispose does not release the lock again.
                Interlocked.Exchange(ref semaphore, null)?.Release();
            }
        }
    }
}
