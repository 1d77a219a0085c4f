// Stand-in for Microsoft.Owin.OwinContext (package Microsoft.Owin).
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>
    /// Wraps the environment of one request. The environment holds the System.Web context of the
    /// request (key "System.Web.HttpContextBase") and every per-request object.
    /// </summary>
    public class OwinContext : IOwinContext
    {
        internal const string HttpContextKey = "System.Web.HttpContextBase";
        private const string AuthenticationManagerKey = "Microsoft.Owin.Security.AuthenticationManager";

        public OwinContext(IDictionary<string, object> environment)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            Environment = environment;
            var httpContext = Get<HttpContextBase>(HttpContextKey);
            if (httpContext == null) throw new ArgumentException("The environment has no System.Web context.", "environment");
            Request = new OwinRequest(this, httpContext);
            Response = new OwinResponse(this, httpContext);
        }

        public IOwinRequest Request { get; private set; }

        public IOwinResponse Response { get; private set; }

        public IDictionary<string, object> Environment { get; private set; }

        public IAuthenticationManager Authentication
        {
            get
            {
                var manager = Get<AuthenticationManager>(AuthenticationManagerKey);
                if (manager == null)
                {
                    manager = new AuthenticationManager(this);
                    Set(AuthenticationManagerKey, manager);
                }
                return manager;
            }
        }

        public T Get<T>(string key)
        {
            object value;
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }
}
