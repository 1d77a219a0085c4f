using System.Xml;
using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// The WS-Management filter of an Enumerate request; with the selector filter dialect it holds
    /// a selector set.
    /// </summary>
    [XmlRoot("Filter", Namespace = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd")]
    public class SelectorFilter
    {
        [XmlAttribute]
        public string Dialect;

        /// <summary>
        /// The filter content; null entries are left out.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
    }
}
