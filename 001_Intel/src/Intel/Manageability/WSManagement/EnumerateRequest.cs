using System.Xml.Serialization;
using System.Xml;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// WSMan Enumerate Request.
    /// </summary>
    [XmlRoot("Enumerate",
        Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct EnumerateRequest
    {
        /// <summary>
        /// The Enumeration mode.
        /// </summary>
        [XmlElement(Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
        public string EnumerationMode;

        /// <summary>
        /// Any other information provided by the Management client.
        /// </summary>
        [XmlAnyElement]
        public XmlElement filter;
    }
}
