// Stand-in for Microsoft.Owin.Builder.AppBuilder (package Microsoft.Owin).
using System;
using System.Collections.Generic;
using System.Linq;
using Owin;

namespace Microsoft.Owin.Builder
{
    /// <summary>Keeps the middleware in the order they were added and chains them into one pipeline.</summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Tuple<Type, object[]>> _middleware = new List<Tuple<Type, object[]>>();

        public AppBuilder()
        {
            Properties = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        public IDictionary<string, object> Properties { get; private set; }

        public IAppBuilder Use(object middleware, params object[] args)
        {
            var type = middleware as Type;
            if (type == null || !typeof(OwinMiddleware).IsAssignableFrom(type))
            {
                throw new NotSupportedException("Only middleware types derived from OwinMiddleware are supported.");
            }
            _middleware.Add(Tuple.Create(type, args ?? new object[0]));
            return this;
        }

        /// <summary>Builds the chain, first added outermost, in front of the given last middleware.</summary>
        public OwinMiddleware Build(OwinMiddleware last)
        {
            OwinMiddleware next = last;
            for (int i = _middleware.Count - 1; i >= 0; i--)
            {
                object[] ctorArgs = new object[] { next }.Concat(_middleware[i].Item2).ToArray();
                next = (OwinMiddleware)Activator.CreateInstance(_middleware[i].Item1, ctorArgs);
            }
            return next;
        }
    }
}
