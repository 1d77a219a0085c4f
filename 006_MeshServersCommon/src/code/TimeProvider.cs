/*
 * Thin wrappers over the system clock and Thread.Sleep behind interfaces; the clock methods are
 * explicit implementations, so they are reachable only through ITimeProvider.
 */
using System;

namespace MeshServersCommon.code
{
    public class TimeProvider: ITimeProvider
    {
        DateTime ITimeProvider.UtcNow()
        {
            return DateTime.UtcNow;
        }

        DateTime ITimeProvider.Now()
        {
            return DateTime.Now;
        }
    }

    public class ThreadWrapper: IThreadWrapper
    {
        public void Sleep(int millisecondsTimeout)
        {
            System.Threading.Thread.Sleep(millisecondsTimeout);
        }
    }
}
