using System.Collections.Concurrent;
using System.Linq;

namespace MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model
{
    /// <summary>
    /// The code verifiers of the authorization code requests in progress, by the state value that
    /// each request sent. A verifier is found only until it expires; expired entries are dropped
    /// whenever one is added.
    /// </summary>
    public static class StateCodeVerifierMap
    {
        private static readonly ConcurrentDictionary<string, CodeVerifier> Map = new ConcurrentDictionary<string, CodeVerifier>();

        /// <summary>
        /// False when the state is already in use.
        /// </summary>
        public static bool TryAdd(string state, CodeVerifier codeVerifier)
        {
            foreach (var expired in Map.Where(entry => entry.Value.IsExpired).ToList())
            {
                Map.TryRemove(expired.Key, out _);
            }
            return Map.TryAdd(state, codeVerifier);
        }

        public static bool TryGet(string state, out CodeVerifier codeVerifier)
        {
            if (state != null && Map.TryGetValue(state, out codeVerifier) && !codeVerifier.IsExpired)
            {
                return true;
            }
            codeVerifier = null;
            return false;
        }

        public static bool TryRemove(string state)
        {
            return state != null && Map.TryRemove(state, out _);
        }
    }
}
