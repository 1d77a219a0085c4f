using System;
using System.Security.Cryptography;
using System.Threading;

namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// Keeps sign-in answers from telling, by how long they took, which check refused them: the
    /// request is held until a fixed minimum time has passed, plus a few random milliseconds.
    /// </summary>
    public static class GuardSideChannelHelper
    {
        /// <summary>
        /// Returns no sooner than minimumMilliseconds after startTime, plus 0 to
        /// randomMilliseconds more. A request that already took longer returns at once.
        /// </summary>
        public static void GuardSideChannelAttack(DateTime startTime, int minimumMilliseconds, int randomMilliseconds)
        {
            int elapsed = (int)(DateTime.Now - startTime).TotalMilliseconds;
            int remaining = minimumMilliseconds - elapsed;
            if (remaining <= 0)
            {
                return;
            }

            var random = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            Thread.Sleep(remaining + random[0] % (randomMilliseconds + 1));
        }
    }
}
