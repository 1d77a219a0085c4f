// Stand-in for Microsoft.AspNet.Identity.Owin.OwinContextExtensions (package Microsoft.AspNet.Identity.Owin).
using System;
using Microsoft.Owin;

namespace Microsoft.AspNet.Identity.Owin
{
    /// <summary>Reads the per-request objects that CreatePerOwinContext made.</summary>
    public static class OwinContextExtensions
    {
        private const string IdentityKeyPrefix = "AspNet.Identity.Owin:";

        internal static string GetKey<T>()
        {
            return IdentityKeyPrefix + typeof(T).AssemblyQualifiedName;
        }

        public static T Get<T>(this IOwinContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            return context.Get<T>(GetKey<T>());
        }

        public static TManager GetUserManager<TManager>(this IOwinContext context)
        {
            return Get<TManager>(context);
        }
    }
}
