// Stand-in for Microsoft.Web.Administration.ConfigurationElement (IIS): an element of the
// configuration file, its attributes read and written by name.
using System;
using System.Globalization;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        internal ConfigurationElement(XmlElement element)
        {
            Element = element;
        }

        internal XmlElement Element { get; }

        /// <summary>Null for an attribute that is not set; a bool is written as true or false.</summary>
        public object this[string attributeName]
        {
            get { return Element.HasAttribute(attributeName) ? Element.GetAttribute(attributeName) : null; }
            set
            {
                if (value == null) { Element.RemoveAttribute(attributeName); return; }
                string text = value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
                Element.SetAttribute(attributeName, text);
            }
        }

        internal string GetString(string attributeName)
        {
            return (string)this[attributeName] ?? string.Empty;
        }

        internal bool GetBool(string attributeName, bool defaultValue)
        {
            object value = this[attributeName];
            return value == null ? defaultValue : string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
