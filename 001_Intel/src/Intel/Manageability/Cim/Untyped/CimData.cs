using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Intel.Manageability.Cim.Untyped
{
    /// <summary>
    /// The fields of one CIM instance (or of a method's parameters) as named lists of strings, and
    /// their WS-Management XML form: one element per value, named after the field, in the class
    /// namespace. A plain value is held as its text; a value that is itself XML (an endpoint
    /// reference, a datetime, an embedded instance) is held as that XML and written back as is.
    /// </summary>
    [Serializable]
    public class CimData : ICimData
    {
        private const string XSI_NAMESPACE = "http://www.w3.org/2001/XMLSchema-instance";
        private const string CLASS_PREFIX = "p";

        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, string[]> _fields = new Dictionary<string, string[]>();
        private string _className;
        private string _namespace;

        public CimData()
        {
        }

        public CimData(string className, string ns)
        {
            _className = className;
            _namespace = ns;
        }

        /// <summary>
        /// The class name: the local name of the element that holds the fields.
        /// </summary>
        public virtual string ClassName
        {
            get { return _className; }
            protected set { _className = value; }
        }

        /// <summary>
        /// The namespace of the class, which is also its resource URI.
        /// </summary>
        public virtual string XmlNamespace
        {
            get { return _namespace; }
            protected set { _namespace = value; }
        }

        /// <summary>
        /// The fields as name and value pairs, one pair for each value, in field order.
        /// </summary>
        public List<KeyValuePair<string, string>> Properties
        {
            get
            {
                List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();
                foreach (string name in _order)
                {
                    foreach (string value in _fields[name])
                    {
                        properties.Add(new KeyValuePair<string, string>(name, value));
                    }
                }
                return properties;
            }
        }

        /// <summary>
        /// The class name is the last segment of its namespace, so
        /// ".../cim-schema/2/CIM_ComputerSystem" gives "CIM_ComputerSystem".
        /// </summary>
        public static string GetClassNameFromNamespace(string ns)
        {
            if (ns == null)
            {
                throw new ArgumentNullException("ns");
            }
            return ns.TrimEnd('/').Substring(ns.TrimEnd('/').LastIndexOf('/') + 1);
        }

        public string[] this[string name]
        {
            get { return GetField(name); }
            set { SetOrAddField(name, value); }
        }

        public string[] GetField(string name)
        {
            string[] values;
            if (!_fields.TryGetValue(name, out values))
            {
                throw new KeyNotFoundException("The field " + name + " does not exist in " + ClassName);
            }
            return values;
        }

        public void Copy(ICimData other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }
            CimData data = other as CimData;
            if (data == null)
            {
                throw new ArgumentException("Only CimData can be copied", "other");
            }
            _order.Clear();
            _fields.Clear();
            foreach (string name in data._order)
            {
                AddField(name, (string[])data._fields[name].Clone());
            }
        }

        public void AddField(string name, string[] values)
        {
            if (_fields.ContainsKey(name))
            {
                throw new InvalidOperationException("The field " + name + " already exists");
            }
            _order.Add(name);
            _fields[name] = values ?? new string[0];
        }

        public void SetField(string name, string[] values)
        {
            if (!_fields.ContainsKey(name))
            {
                throw new InvalidOperationException("The field " + name + " does not exist");
            }
            _fields[name] = values ?? new string[0];
        }

        public void SetOrAddField(string name, string[] values)
        {
            if (_fields.ContainsKey(name))
            {
                SetField(name, values);
            }
            else
            {
                AddField(name, values);
            }
        }

        public void SetOrAddField(string name, string value)
        {
            SetOrAddField(name, new string[] { value });
        }

        public void RemoveField(string name)
        {
            if (_fields.Remove(name))
            {
                _order.Remove(name);
            }
        }

        public bool TryGetValue(string name, out string[] values)
        {
            return _fields.TryGetValue(name, out values);
        }

        public bool ContainsField(string name)
        {
            return _fields.ContainsKey(name);
        }

        /// <summary>
        /// The instance as one element named after the class, its fields as child elements.
        /// </summary>
        public virtual string Serialize()
        {
            return Serialize(ClassName, XmlNamespace);
        }

        /// <summary>
        /// The field elements only, each declaring the class namespace, as embedded in a method
        /// parameter.
        /// </summary>
        public virtual string SerializeInner()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string name in GetSerializationOrder())
            {
                sb.Append(Serialize(name, XmlNamespace, new string[] { name }, true));
            }
            return sb.ToString();
        }

        protected string Serialize(string elementName, string ns)
        {
            return Serialize(elementName, ns, GetSerializationOrder(), false);
        }

        private string Serialize(string elementName, string ns, IEnumerable<string> names, bool fieldsOnly)
        {
            ns = ns ?? string.Empty;
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.ConformanceLevel = fieldsOnly ? ConformanceLevel.Fragment : ConformanceLevel.Document;
            StringWriter sw = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(sw, settings))
            {
                if (!fieldsOnly)
                {
                    writer.WriteStartElement(CLASS_PREFIX, elementName, ns);
                }
                foreach (string name in names)
                {
                    foreach (string value in _fields[name])
                    {
                        writer.WriteStartElement(CLASS_PREFIX, name, ns);
                        if (value == null)
                        {
                            writer.WriteAttributeString("xsi", "nil", XSI_NAMESPACE, "true");
                        }
                        else if (IsXml(value))
                        {
                            writer.WriteRaw(value);
                        }
                        else
                        {
                            writer.WriteString(value);
                        }
                        writer.WriteEndElement();
                    }
                }
                if (!fieldsOnly)
                {
                    writer.WriteEndElement();
                }
            }
            return sw.ToString();
        }

        /// <summary>
        /// The order the fields are written in; by default the order they were added.
        /// </summary>
        protected virtual IEnumerable<string> GetSerializationOrder()
        {
            return _order;
        }

        /// <summary>
        /// The instance as an element of a new document, ready to be sent.
        /// </summary>
        public XmlElement ToXmlElement()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Serialize());
            return doc.DocumentElement;
        }

        /// <summary>
        /// Replaces the fields with those of the element: each child element is a value of the
        /// field it is named after. The element's name and namespace become the class name and
        /// namespace. Elements marked xsi:nil hold no value and are skipped.
        /// </summary>
        public virtual void Deserialize(string xml)
        {
            if (xml == null)
            {
                throw new ArgumentNullException("xml");
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            _order.Clear();
            _fields.Clear();
            _className = root.LocalName;
            if (!string.IsNullOrEmpty(root.NamespaceURI))
            {
                _namespace = root.NamespaceURI;
            }
            Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null || element.GetAttribute("nil", XSI_NAMESPACE) == "true")
                {
                    continue;
                }
                List<string> list;
                if (!values.TryGetValue(element.LocalName, out list))
                {
                    list = new List<string>();
                    values[element.LocalName] = list;
                    _order.Add(element.LocalName);
                }
                list.Add(HasChildElements(element) ? element.InnerXml : element.InnerText);
            }
            foreach (string name in _order)
            {
                _fields[name] = values[name].ToArray();
            }
        }

        private static bool HasChildElements(XmlElement element)
        {
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A value is XML when it starts with an element and reads as an XML fragment.
        /// </summary>
        internal static bool IsXml(string value)
        {
            string trimmed = value.TrimStart();
            if (trimmed.Length < 3 || trimmed[0] != '<' || !(char.IsLetter(trimmed[1]) || trimmed[1] == '_'))
            {
                return false;
            }
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                using (XmlReader reader = XmlReader.Create(new StringReader(value), settings))
                {
                    while (reader.Read())
                    {
                    }
                }
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public override string ToString()
        {
            return Serialize();
        }
    }
}
