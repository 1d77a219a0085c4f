// Stand-in for Microsoft.Owin.Security.DataProtection.AppBuilderExtensions (package Microsoft.Owin.Security).
using Microsoft.Owin.Host.SystemWeb;
using Owin;

namespace Microsoft.Owin.Security.DataProtection
{
    /// <summary>Gives middleware a data protector for its own purposes.</summary>
    public static class AppBuilderExtensions
    {
        /// <summary>The host is System.Web, so data is protected with its machine key.</summary>
        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            return new MachineKeyDataProtector(purposes);
        }
    }
}
