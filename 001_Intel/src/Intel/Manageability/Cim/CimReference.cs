using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace Intel.Manageability.Cim
{
    /// <summary>
    /// A WS-Addressing endpoint reference to one CIM instance: its address, its resource URI and
    /// the selectors (keys) that pick the instance. In a field or a method parameter the reference
    /// is written as its Address and ReferenceParameters elements; as a key, and as the value of a
    /// selector, it is written whole, inside an EndpointReference element.
    /// </summary>
    [Serializable]
    public class CimReference
    {
        public const string ADDRESSING_NAMESPACE = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        public const string WSMAN_NAMESPACE = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd";
        public const string ANONYMOUS_ADDRESS = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous";

        private readonly string _name;
        private readonly string _namespace;
        private string _address;
        private string _resourceUri;
        private readonly List<Key> _keys = new List<Key>();

        /// <summary>
        /// Reads a reference from its XML: the Address and ReferenceParameters elements, or an
        /// element that holds them.
        /// </summary>
        /// <param name="name">Name of the field or parameter that holds the reference.</param>
        /// <param name="ns">Namespace of that field.</param>
        /// <param name="xml">The reference XML.</param>
        public CimReference(string name, string ns, string xml)
        {
            if (xml == null)
            {
                throw new ArgumentNullException("xml");
            }
            _name = name;
            _namespace = ns;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<CimReference>" + xml + "</CimReference>");
            XmlElement holder = doc.DocumentElement;
            if (FindChild(holder, "ReferenceParameters") == null)
            {
                foreach (XmlNode node in holder.ChildNodes)
                {
                    if (node is XmlElement && FindChild((XmlElement)node, "ReferenceParameters") != null)
                    {
                        holder = (XmlElement)node;
                        break;
                    }
                }
            }
            XmlElement address = FindChild(holder, "Address");
            _address = address != null ? address.InnerText.Trim() : ANONYMOUS_ADDRESS;
            XmlElement parameters = FindChild(holder, "ReferenceParameters");
            if (parameters == null)
            {
                throw new FormatException("The endpoint reference of " + name + " has no ReferenceParameters");
            }
            XmlElement resourceUri = FindChild(parameters, "ResourceURI");
            _resourceUri = resourceUri != null ? resourceUri.InnerText.Trim() : null;
            XmlElement selectorSet = FindChild(parameters, "SelectorSet");
            if (selectorSet != null)
            {
                foreach (XmlNode node in selectorSet.ChildNodes)
                {
                    XmlElement selector = node as XmlElement;
                    if (selector == null || selector.LocalName != "Selector")
                    {
                        continue;
                    }
                    string keyName = selector.GetAttribute("Name");
                    XmlElement inner = FirstElement(selector);
                    if (inner != null)
                    {
                        _keys.Add(new Key(keyName, new CimReference(keyName, ns, inner.OuterXml)));
                    }
                    else
                    {
                        _keys.Add(new Key(keyName, SecurityElement.Escape(selector.InnerText)));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the reference to an instance of the given resource, picked by the given keys.
        /// </summary>
        public CimReference(string name, string ns, Uri resourceUri, IEnumerable<Key> keys)
        {
            if (resourceUri == null)
            {
                throw new ArgumentNullException("resourceUri");
            }
            _name = name;
            _namespace = ns;
            _address = ANONYMOUS_ADDRESS;
            _resourceUri = resourceUri.AbsoluteUri;
            if (keys != null)
            {
                _keys.AddRange(keys);
            }
        }

        /// <summary>
        /// Name of the field or parameter that holds the reference.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        public Uri GetResourceUri()
        {
            return _resourceUri == null ? null : new Uri(_resourceUri);
        }

        public IEnumerable<Key> GetKeys()
        {
            return _keys.AsReadOnly();
        }

        /// <summary>
        /// The resource URI and the selectors of the reference, as its ReferenceParameters hold them.
        /// </summary>
        public ReferenceParameters referenceParameters
        {
            get { return new ReferenceParameters(_resourceUri, _keys); }
        }

        /// <summary>
        /// The reference as it is written in a field: the Address and ReferenceParameters elements.
        /// </summary>
        public string Serialize()
        {
            return Serialize(false);
        }

        /// <summary>
        /// The reference as XML; with the outer EndpointReference element when includeOuter is
        /// set, which is the form used for keys and read back by Deserialize.
        /// </summary>
        public string Serialize(bool includeOuter)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                if (includeOuter)
                {
                    writer.WriteStartElement("a", "EndpointReference", ADDRESSING_NAMESPACE);
                    writer.WriteAttributeString("xmlns", "w", null, WSMAN_NAMESPACE);
                }
                writer.WriteStartElement("a", "Address", ADDRESSING_NAMESPACE);
                writer.WriteString(_address);
                writer.WriteEndElement();
                writer.WriteStartElement("a", "ReferenceParameters", ADDRESSING_NAMESPACE);
                if (!includeOuter)
                {
                    writer.WriteAttributeString("xmlns", "w", null, WSMAN_NAMESPACE);
                }
                if (_resourceUri != null)
                {
                    writer.WriteElementString("w", "ResourceURI", WSMAN_NAMESPACE, _resourceUri);
                }
                if (_keys.Count > 0)
                {
                    writer.WriteStartElement("w", "SelectorSet", WSMAN_NAMESPACE);
                    foreach (Key key in _keys)
                    {
                        writer.WriteStartElement("w", "Selector", WSMAN_NAMESPACE);
                        writer.WriteAttributeString("Name", key.Name);
                        writer.WriteRaw(key.cimReference != null ? key.cimReference.Serialize(true) : key.Value);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                if (includeOuter)
                {
                    writer.WriteEndElement();
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a reference written with Serialize(true).
        /// </summary>
        public static CimReference Deserialize(string xml)
        {
            if (xml == null)
            {
                throw new ArgumentNullException("xml");
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return new CimReference(doc.DocumentElement.LocalName, doc.DocumentElement.NamespaceURI, doc.DocumentElement.InnerXml);
        }

        /// <summary>
        /// The whole endpoint reference, as the content of a selector.
        /// </summary>
        public override string ToString()
        {
            return Serialize(true);
        }

        private static XmlElement FindChild(XmlElement parent, string localName)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == localName)
                {
                    return (XmlElement)node;
                }
            }
            return null;
        }

        private static XmlElement FirstElement(XmlElement parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement)
                {
                    return (XmlElement)node;
                }
            }
            return null;
        }
    }
}
