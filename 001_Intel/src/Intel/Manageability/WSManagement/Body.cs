/*
 * Carries a message body as raw XML elements, captured through XmlAnyElement.
 */
using System.Xml.Serialization;
using System.Xml;

namespace Intel.Manageability.WSManagement
{

    public struct Body
    {
        [XmlAnyElement]
        public XmlElement[] Any;
    }
}
