using System.Xml;
using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// The SOAP header of a WS-Management request: the WS-Addressing fields, the resource URI, the
    /// operation timeout and any other header elements (such as the selector set).
    /// </summary>
    public class Header
    {
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string To;

        [XmlElement(Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
        public string ResourceURI;

        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public ReplyTo ReplyTo;

        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string Action;

        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string MessageID;

        [XmlElement(Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
        public string OperationTimeout;

        /// <summary>
        /// Further header elements; null entries are left out.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
    }
}
