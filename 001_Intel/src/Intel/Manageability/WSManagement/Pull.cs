using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// WS-Enumeration Pull structure.
    /// Pull request.
    /// </summary>
    [XmlRoot(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct Pull
    {
        /// <summary>
        /// Enumeration context returned from EnumeratResponse.
        /// </summary>
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
        public string EnumerationContext;
    }
}
