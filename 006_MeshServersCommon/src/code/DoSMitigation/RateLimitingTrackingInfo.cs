/*
 * Holds mutable per-client rate-limiting state: times, window index, current and previous counts,
 * and a lock object.
 */
using System;

namespace MeshServersCommon.code.DoSMitigation
{
    public class RateLimitingTrackingInfo
    {
        public DateTime StartTime;
        public readonly object RequestLock = new object();

        public DateTime LastRequestTime;
        public long LastWindowIndex;
        public long CurrentCount;
        public long PreviousCount;
    }
}
