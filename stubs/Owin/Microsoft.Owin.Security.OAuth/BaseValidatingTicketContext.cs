// Stand-in for Microsoft.Owin.Security.OAuth.BaseValidatingTicketContext<TOptions> (package Microsoft.Owin.Security.OAuth).
using System.Security.Claims;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>A provider callback that accepts a step by giving the ticket to issue.</summary>
    public abstract class BaseValidatingTicketContext<TOptions> : BaseValidatingContext<TOptions>
    {
        protected BaseValidatingTicketContext(IOwinContext context, TOptions options, AuthenticationTicket ticket)
            : base(context, options)
        {
            Ticket = ticket;
        }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }

        public bool Validated(ClaimsIdentity identity)
        {
            return Validated(new AuthenticationTicket(identity, Ticket != null ? Ticket.Properties : new AuthenticationProperties()));
        }
    }
}
