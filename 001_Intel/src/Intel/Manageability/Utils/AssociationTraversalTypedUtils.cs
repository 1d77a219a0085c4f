using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Utils
{
    /// <summary>
    /// Follows an association from one instance to the instances on its other side, as typed
    /// objects.
    /// </summary>
    public static class AssociationTraversalTypedUtils
    {
        // Associated instances may be of any class, so the enumeration addresses all of them.
        private const string ALL_CLASSES_URI = "http://schemas.dmtf.org/wbem/wscim/1/*";

        /// <summary>
        /// The instances of resultClass associated with the referenced instance through
        /// associationClass, where the referenced instance plays role (and the result resultRole);
        /// a null class or role is not filtered on.
        /// </summary>
        public static List<CimBase> EnumerateAssociated(IWSManClient client, CimReference reference, Type resultClass, Type associationClass, string role, string resultRole)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            if (resultClass == null || !typeof(CimBase).IsAssignableFrom(resultClass))
            {
                throw new ArgumentException("The result class must be a typed CIM class", "resultClass");
            }
            AssociationFilter filter = new AssociationFilter();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reference.Serialize(true));
            List<XmlElement> endpoint = new List<XmlElement>();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement)
                {
                    endpoint.Add((XmlElement)node);
                }
            }
            filter.AssociatedInstances.Object.Any = endpoint.ToArray();
            filter.AssociatedInstances.AssociationClassName = associationClass == null ? null : GetClassName(associationClass);
            filter.AssociatedInstances.Role = role;
            filter.AssociatedInstances.ResultClassName = GetClassName(resultClass);
            filter.AssociatedInstances.ResultRole = resultRole;

            EnumerationOptions options = new EnumerationOptions();
            options.EnumMode = EnumerationOptions.EnumerationMode.ENUMERATION_BY_OBJECT;
            options.Filter = filter;
            List<CimBase> result = new List<CimBase>();
            foreach (XmlElement element in client.Enumerate(new Uri(ALL_CLASSES_URI), null, options))
            {
                result.Add(CimBase.FromXml(resultClass, client, element));
            }
            return result;
        }

        /// <summary>
        /// The first associated instance (see EnumerateAssociated), or null when there is none.
        /// </summary>
        public static CimBase GetAssociated(IWSManClient client, CimReference reference, Type resultClass, Type associationClass, string role, string resultRole)
        {
            List<CimBase> associated = EnumerateAssociated(client, reference, resultClass, associationClass, role, resultRole);
            return associated.Count > 0 ? associated[0] : null;
        }

        private static string GetClassName(Type type)
        {
            XmlRootAttribute root = (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute), false);
            return root != null && !string.IsNullOrEmpty(root.ElementName) ? root.ElementName : type.Name;
        }
    }
}
