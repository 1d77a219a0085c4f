// Stand-in for Microsoft.AspNet.Identity.Owin.IdentityFactoryOptions<T> (package Microsoft.AspNet.Identity.Owin).
using System;
using Microsoft.Owin;

namespace Microsoft.AspNet.Identity.Owin
{
    /// <summary>How a per-request object is made and disposed.</summary>
    public class IdentityFactoryOptions<T> where T : IDisposable
    {
        public Func<IdentityFactoryOptions<T>, IOwinContext, T> OnCreate { get; set; }

        public Action<IdentityFactoryOptions<T>, T> OnDispose { get; set; }
    }
}
