// Stand-in for Microsoft.AspNet.Identity.Owin.IdentityFactoryMiddleware<TResult, TOptions> (package Microsoft.AspNet.Identity.Owin).
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Microsoft.AspNet.Identity.Owin
{
    /// <summary>Makes one object per request, keeps it in the OWIN context, and disposes it when the request ends.</summary>
    public class IdentityFactoryMiddleware<TResult, TOptions> : OwinMiddleware
        where TResult : IDisposable
        where TOptions : IdentityFactoryOptions<TResult>
    {
        public IdentityFactoryMiddleware(OwinMiddleware next, TOptions options)
            : base(next)
        {
            if (options == null) throw new ArgumentNullException("options");
            Options = options;
        }

        public TOptions Options { get; private set; }

        public override async Task Invoke(IOwinContext context)
        {
            TResult instance = Options.OnCreate(Options, context);
            try
            {
                context.Set(OwinContextExtensions.GetKey<TResult>(), instance);
                await Next.Invoke(context).ConfigureAwait(false);
            }
            finally
            {
                if (Options.OnDispose != null) Options.OnDispose(Options, instance);
            }
        }
    }
}
