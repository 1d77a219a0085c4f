// Stand-in for Microsoft.Web.Administration.BindingCollection (IIS).
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(XmlElement bindings) : base(bindings, "binding", e => new Binding(e))
        {
        }
    }
}
