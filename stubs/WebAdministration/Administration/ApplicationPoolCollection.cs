// Stand-in for Microsoft.Web.Administration.ApplicationPoolCollection (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XmlElement pools) : base(pools, "add", e => new ApplicationPool(e))
        {
        }

        /// <summary>The pool of that name, or null.</summary>
        public ApplicationPool this[string name] { get { return Find("name", name); } }
    }
}
