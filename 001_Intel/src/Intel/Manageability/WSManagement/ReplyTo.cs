using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// WS-Addressing ReplyTo endpoint of a request.
    /// </summary>
    public class ReplyTo
    {
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing")]
        public string Address;
    }
}
