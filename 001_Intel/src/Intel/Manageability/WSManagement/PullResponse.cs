using System.Xml.Serialization;

using System.Xml;
namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// WS-Enumeration PullResponse item.
    /// Pull Response.
    /// </summary>
    [XmlRoot(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct PullResponse
    {
        /// <summary>
        /// Enumeration context.
        /// </summary>
        public string EnumerationContext;

        /// <summary>
        /// Items returned in Pull Response.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Items;
    }
}
