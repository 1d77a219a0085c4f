using System;
using System.Web.Http;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Attribute class to support multiple routes for APIs since .Net 5.1 only supports a single prefix
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RouteMultiPrefixAttribute : RoutePrefixAttribute
    {
        /// <summary>
        /// RouteMultiPrefixAttribute constructor.
        /// </summary>
        /// <param name="prefix">Prefix name.</param>
        public RouteMultiPrefixAttribute(string prefix) : base(prefix)
        {
        }
    }
}
