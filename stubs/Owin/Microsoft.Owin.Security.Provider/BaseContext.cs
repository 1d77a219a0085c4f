// Stand-in for Microsoft.Owin.Security.Provider.BaseContext<TOptions> (package Microsoft.Owin.Security).
namespace Microsoft.Owin.Security.Provider
{
    /// <summary>What a provider callback is given: the request's context and the middleware's options.</summary>
    public abstract class BaseContext<TOptions>
    {
        protected BaseContext(IOwinContext context, TOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; private set; }

        public TOptions Options { get; private set; }

        public IOwinRequest Request
        {
            get { return OwinContext.Request; }
        }

        public IOwinResponse Response
        {
            get { return OwinContext.Response; }
        }
    }
}
