using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// WS-Enumeration Release request.
    /// </summary>
    [XmlRoot(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
    public struct Release
    {
        /// <summary>
        /// Enumeration context returned from EnumeratResponse.
        /// </summary>
        [XmlElement(Namespace = "http://schemas.xmlsoap.org/ws/2004/09/enumeration")]
        public string EnumerationContext;
    }
}
