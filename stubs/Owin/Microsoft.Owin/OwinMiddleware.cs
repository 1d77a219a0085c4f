// Stand-in for Microsoft.Owin.OwinMiddleware (package Microsoft.Owin).
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    /// <summary>One step of the pipeline: does its work and calls Next, or answers the request itself.</summary>
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }
}
