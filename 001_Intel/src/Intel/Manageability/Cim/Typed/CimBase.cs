using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Base of the typed CIM classes: the instance's fields (see CimData) and the WS-Management
    /// operations on the instance through its client. The class name and resource URI come from
    /// the XmlRoot attribute of the typed class; the keys are the properties marked
    /// [CimField(isKey: true)] that hold a value.
    /// </summary>
    [Serializable]
    public class CimBase : CimData
    {
        [NonSerialized]
        private IWSManClient _client;

        public CimBase()
        {
            XmlRootAttribute root = GetXmlRoot(GetType());
            if (root != null)
            {
                ClassName = string.IsNullOrEmpty(root.ElementName) ? GetType().Name : root.ElementName;
                XmlNamespace = root.Namespace;
            }
        }

        public CimBase(IWSManClient client) : this()
        {
            _client = client;
        }

        /// <summary>
        /// The resource URI of this instance's class.
        /// </summary>
        protected Uri ResourceUri
        {
            get { return new Uri(XmlNamespace); }
        }

        /// <summary>
        /// The reference to this instance: its resource URI and its keys.
        /// </summary>
        public virtual CimReference Reference
        {
            get { return new CimReference(ClassName, XmlNamespace, ResourceUri, GetKeys()); }
        }

        /// <summary>
        /// Reads this instance from the device, picked by its own keys (none for a class with one
        /// instance).
        /// </summary>
        public virtual void Get()
        {
            Deserialize(Client.Get(ResourceUri, GetKeys()).OuterXml);
        }

        /// <summary>
        /// Reads the instance that the keys pick.
        /// </summary>
        public virtual void Get(CimKeys keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys");
            }
            Deserialize(Client.Get(ResourceUri, keys.ToSelectors()).OuterXml);
        }

        /// <summary>
        /// Reads the instance that the reference points to.
        /// </summary>
        public virtual void Get(CimReference reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            Deserialize(Client.Get(reference).OuterXml);
        }

        /// <summary>
        /// Writes this instance to the device, addressed by its keys. With validate set, every
        /// field that the class requires must hold a value, or nothing is sent.
        /// </summary>
        public virtual void Put(bool validate)
        {
            if (validate)
            {
                foreach (PropertyInfo property in GetCimFields())
                {
                    CimFieldAttribute field = GetCimField(property);
                    if (field.IsMandatory && !ContainsField(property.Name))
                    {
                        throw new InvalidOperationException("The mandatory field " + property.Name + " of " + ClassName + " has no value");
                    }
                }
            }
            Client.Put(ResourceUri, ToXmlElement(), GetKeys());
        }

        /// <summary>
        /// Creates this instance on the device and returns the reference to it.
        /// </summary>
        public virtual CimReference Create()
        {
            return Client.Create(ResourceUri, ToXmlElement());
        }

        /// <summary>
        /// Deletes this instance from the device.
        /// </summary>
        public virtual void Delete()
        {
            Client.Delete(ResourceUri, GetKeys());
        }

        /// <summary>
        /// Invokes a method of this instance: the input parameters go in a {method}_INPUT element,
        /// the {method}_OUTPUT element of the reply fills the output parameters, and its
        /// ReturnValue is returned.
        /// </summary>
        public virtual uint Invoke<TIn, TOut>(string methodName, TIn input, out TOut output)
            where TIn : CimParams
            where TOut : CimParams
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (string.IsNullOrEmpty(input.XmlNamespace))
            {
                input.SetNamespace(XmlNamespace);
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(input.Serialize(methodName + "_INPUT"));
            Uri action = new Uri(XmlNamespace + "/" + methodName);
            XmlElement response = Client.Invoke(ResourceUri, action, doc.DocumentElement, GetKeys());
            output = (TOut)Activator.CreateInstance(typeof(TOut), true);
            output.Deserialize(response.OuterXml);
            string[] returnValue;
            if (!output.TryGetValue("ReturnValue", out returnValue) || returnValue.Length == 0)
            {
                throw new FormatException("The reply to " + methodName + " holds no ReturnValue");
            }
            return uint.Parse(returnValue[0], System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The selectors of this instance: each key field that holds a value.
        /// </summary>
        protected IEnumerable<Key> GetKeys()
        {
            List<Key> keys = new List<Key>();
            foreach (PropertyInfo property in GetCimFields())
            {
                string[] values;
                if (GetCimField(property).IsKey && TryGetValue(property.Name, out values) && values.Length > 0 && values[0] != null)
                {
                    keys.Add(ToSelector(property.Name, values[0], XmlNamespace));
                }
            }
            return keys;
        }

        private IEnumerable<PropertyInfo> GetCimFields()
        {
            List<PropertyInfo> fields = new List<PropertyInfo>();
            List<string> names = new List<string>();
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (GetCimField(property) != null && !names.Contains(property.Name))
                {
                    names.Add(property.Name);
                    fields.Add(property);
                }
            }
            return fields;
        }

        private static CimFieldAttribute GetCimField(PropertyInfo property)
        {
            return (CimFieldAttribute)Attribute.GetCustomAttribute(property, typeof(CimFieldAttribute), true);
        }

        /// <summary>
        /// A key value that holds a reference becomes a reference selector; plain text is
        /// escaped, since selector values are XML.
        /// </summary>
        private static Key ToSelector(string name, string value, string ns)
        {
            if (IsXml(value))
            {
                return new Key(name, new CimReference(name, ns, value));
            }
            return new Key(name, SecurityElement.Escape(value));
        }

        private IWSManClient Client
        {
            get
            {
                if (_client == null)
                {
                    throw new InvalidOperationException("The " + ClassName + " object has no WS-Management client");
                }
                return _client;
            }
        }

        private static XmlRootAttribute GetXmlRoot(Type type)
        {
            return (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute), false);
        }

        private static Uri GetResourceUri(Type type)
        {
            XmlRootAttribute root = GetXmlRoot(type);
            if (root == null || string.IsNullOrEmpty(root.Namespace))
            {
                throw new ArgumentException(type.Name + " has no resource URI");
            }
            return new Uri(root.Namespace);
        }

        /// <summary>
        /// All instances of T on the device.
        /// </summary>
        public static List<T> Enumerate<T>(IWSManClient client) where T : CimBase, new()
        {
            return Enumerate<T>(client, null);
        }

        /// <summary>
        /// The instances of T on the device that the keys pick.
        /// </summary>
        public static List<T> Enumerate<T>(IWSManClient client, CimKeys cimKeys) where T : CimBase, new()
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            XmlElement[] elements = client.Enumerate(GetResourceUri(typeof(T)), cimKeys == null ? null : cimKeys.ToSelectors());
            List<T> result = new List<T>();
            foreach (XmlElement element in elements)
            {
                result.Add((T)FromXml(typeof(T), client, element));
            }
            return result;
        }

        /// <summary>
        /// An instance of the typed class read from its element, bound to the client.
        /// </summary>
        internal static CimBase FromXml(Type type, IWSManClient client, XmlElement element)
        {
            CimBase item = (CimBase)Activator.CreateInstance(type);
            item._client = client;
            item.Deserialize(element.OuterXml);
            return item;
        }

        /// <summary>
        /// Deletes the instance of T (for a class with one instance).
        /// </summary>
        public static void Delete<T>(IWSManClient client) where T : CimBase
        {
            Delete<T>(client, null);
        }

        /// <summary>
        /// Deletes the instance of T that the keys pick.
        /// </summary>
        public static void Delete<T>(IWSManClient client, CimKeys cimKeys) where T : CimBase
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            client.Delete(GetResourceUri(typeof(T)), cimKeys == null ? null : cimKeys.ToSelectors());
        }

        /// <summary>
        /// Deletes the instance that the reference points to.
        /// </summary>
        public static void Delete(IWSManClient client, CimReference reference)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            client.Delete(reference);
        }

        /// <summary>
        /// Key values that pick instances of a class; each typed class adds its own keys.
        /// </summary>
        public class CimKeys
        {
            private readonly List<string> _names = new List<string>();
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            public CimKeys()
            {
            }

            /// <summary>
            /// The value of the key, or null when it is not set.
            /// </summary>
            protected string GetKey(string name)
            {
                string value;
                return _values.TryGetValue(name, out value) ? value : null;
            }

            protected void SetOrAddKey(string name, string value)
            {
                if (!_values.ContainsKey(name))
                {
                    _names.Add(name);
                }
                _values[name] = value;
            }

            internal IEnumerable<Key> ToSelectors()
            {
                List<Key> keys = new List<Key>();
                foreach (string name in _names)
                {
                    if (_values[name] != null)
                    {
                        keys.Add(ToSelector(name, _values[name], null));
                    }
                }
                return keys;
            }
        }
    }
}
