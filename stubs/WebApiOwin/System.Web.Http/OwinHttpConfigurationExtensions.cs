// Stand-in for System.Web.Http.OwinHttpConfigurationExtensions (package Microsoft.AspNet.WebApi.Owin).
using System.Web.Http.Owin;

namespace System.Web.Http
{
    /// <summary>Web API settings for running behind OWIN sign-in.</summary>
    public static class OwinHttpConfigurationExtensions
    {
        /// <summary>Web API then sees only the sign-ins its own authentication filters make.</summary>
        public static void SuppressDefaultHostAuthentication(this HttpConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            configuration.MessageHandlers.Insert(0, new PassiveAuthenticationMessageHandler());
        }
    }
}
