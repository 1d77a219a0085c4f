// Stand-in for Microsoft.Owin.Security.Infrastructure.AuthenticationMiddleware<TOptions> (package Microsoft.Owin).
using System;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>Runs a new handler for every request: sign-in before the rest of the pipeline, response work after it.</summary>
    public abstract class AuthenticationMiddleware<TOptions> : OwinMiddleware where TOptions : AuthenticationOptions
    {
        protected AuthenticationMiddleware(OwinMiddleware next, TOptions options)
            : base(next)
        {
            if (options == null) throw new ArgumentNullException("options");
            Options = options;
        }

        public TOptions Options { get; set; }

        public override async Task Invoke(IOwinContext context)
        {
            AuthenticationHandler<TOptions> handler = CreateHandler();
            await handler.Initialize(Options, context).ConfigureAwait(false);
            try
            {
                if (!await handler.InvokeAsync().ConfigureAwait(false))
                {
                    await Next.Invoke(context).ConfigureAwait(false);
                }
            }
            finally
            {
                await handler.TeardownAsync().ConfigureAwait(false);
            }
        }

        protected abstract AuthenticationHandler<TOptions> CreateHandler();
    }
}
