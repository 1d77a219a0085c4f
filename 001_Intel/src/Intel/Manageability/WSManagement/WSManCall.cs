using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// The SOAP 1.2 envelope of a WS-Management request.
    /// </summary>
    [XmlRoot("Envelope", Namespace = "http://www.w3.org/2003/05/soap-envelope")]
    public class WSManCall
    {
        [XmlElement(Namespace = "http://www.w3.org/2003/05/soap-envelope")]
        public Header Header = new Header();

        [XmlElement(Namespace = "http://www.w3.org/2003/05/soap-envelope")]
        public Body Body;
    }
}
