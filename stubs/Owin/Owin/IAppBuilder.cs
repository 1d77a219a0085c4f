// Stand-in for Owin.IAppBuilder (package Owin).
using System.Collections.Generic;

namespace Owin
{
    /// <summary>Collects the middleware of the application at startup.</summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware: a type derived from OwinMiddleware, built with the next one and args.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}
