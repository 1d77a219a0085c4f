using System.Xml;
using System.Xml.Serialization;

namespace Intel.Manageability.Utils
{
    /// <summary>
    /// The WS-Management filter of an Enumerate request that asks for the instances associated
    /// with one instance (the association filter of the WS-CIM binding).
    /// </summary>
    [XmlRoot("Filter", Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
    public class AssociationFilter
    {
        public const string BINDING_NAMESPACE = "http://schemas.dmtf.org/wbem/wsman/1/cimbinding.xsd";

        [XmlAttribute]
        public string Dialect = "http://schemas.dmtf.org/wbem/wsman/1/cimbinding/associationFilter";

        [XmlElement(Namespace = BINDING_NAMESPACE)]
        public AssociatedInstancesType AssociatedInstances = new AssociatedInstancesType();

        public class AssociatedInstancesType
        {
            /// <summary>
            /// The endpoint reference (Address and ReferenceParameters) of the instance whose
            /// associated instances are asked for.
            /// </summary>
            [XmlElement(Namespace = BINDING_NAMESPACE)]
            public EndpointType Object = new EndpointType();

            [XmlElement(Namespace = BINDING_NAMESPACE)]
            public string AssociationClassName;

            [XmlElement(Namespace = BINDING_NAMESPACE)]
            public string Role;

            [XmlElement(Namespace = BINDING_NAMESPACE)]
            public string ResultClassName;

            [XmlElement(Namespace = BINDING_NAMESPACE)]
            public string ResultRole;
        }

        public class EndpointType
        {
            [XmlAnyElement]
            public XmlElement[] Any;
        }
    }
}
