using System.Threading;
using System.Web;

namespace Website
{
    /// <summary>
    /// The synchronization context of one request, as ASP.NET installs one on Windows: the code
    /// that follows an await runs with HttpContext.Current set to the request it belongs to.
    /// Mono's System.Web has none, and keeps HttpContext.Current on the thread that set it only,
    /// out of the execution context that a continuation runs in. So the request is carried in the
    /// execution context, and a thread that enters it takes on its HttpContext; each continuation
    /// is posted to a thread of its own, out of the request's execution context, so that it enters
    /// that context afresh.
    /// </summary>
    public sealed class RequestSynchronizationContext : SynchronizationContext
    {
        private static readonly AsyncLocal<HttpContext> Request = new AsyncLocal<HttpContext>(OnThreadContextChanged);
        private readonly HttpContext _context;

        private RequestSynchronizationContext(HttpContext context)
        {
            _context = context;
        }

        /// <summary>Installs the context of the request that runs from here on (none: null).</summary>
        public static void Install(HttpContext context)
        {
            Request.Value = context;
            SetSynchronizationContext(context == null ? null : new RequestSynchronizationContext(context));
        }

        public override SynchronizationContext CreateCopy()
        {
            return new RequestSynchronizationContext(_context);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            ThreadPool.UnsafeQueueUserWorkItem(_ => Send(d, state), null);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            HttpContext previousContext = HttpContext.Current;
            HttpContext previousRequest = Request.Value;
            SynchronizationContext previous = Current;
            HttpContext.Current = _context;
            Request.Value = null;
            // A copy: a continuation that this one lets go on is posted too, rather than run here.
            SetSynchronizationContext(CreateCopy());
            try
            {
                d(state);
            }
            finally
            {
                SetSynchronizationContext(previous);
                Request.Value = previousRequest;
                HttpContext.Current = previousContext;
            }
        }

        private static void OnThreadContextChanged(AsyncLocalValueChangedArgs<HttpContext> change)
        {
            if (change.ThreadContextChanged)
            {
                HttpContext.Current = change.CurrentValue;
            }
        }
    }
}
