// Stand-in for Microsoft.Owin.IOwinContext (package Microsoft.Owin).
using System.Collections.Generic;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>One request as the pipeline sees it, with its per-request objects.</summary>
    public interface IOwinContext
    {
        IOwinRequest Request { get; }

        IOwinResponse Response { get; }

        IAuthenticationManager Authentication { get; }

        IDictionary<string, object> Environment { get; }

        T Get<T>(string key);

        IOwinContext Set<T>(string key, T value);
    }
}
