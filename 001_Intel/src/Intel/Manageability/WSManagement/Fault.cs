using System;
using System.Xml;
using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// A SOAP 1.2 fault as a WS-Management service returns it: code and subcode (such as
    /// wsman:DestinationUnreachable), reason text and detail.
    /// </summary>
    [Serializable]
    [XmlRoot("Fault", Namespace = SOAP_NAMESPACE)]
    public class Fault
    {
        public const string SOAP_NAMESPACE = "http://www.w3.org/2003/05/soap-envelope";

        [XmlElement(Namespace = SOAP_NAMESPACE)]
        public FaultCode Code;

        [XmlElement(Namespace = SOAP_NAMESPACE)]
        public FaultReason Reason;

        [XmlElement(Namespace = SOAP_NAMESPACE)]
        public FaultDetail Detail;

        [Serializable]
        public class FaultCode
        {
            [XmlElement(Namespace = SOAP_NAMESPACE)]
            public string Value;

            [XmlElement(Namespace = SOAP_NAMESPACE)]
            public FaultCode Subcode;
        }

        [Serializable]
        public class FaultReason
        {
            [XmlElement(Namespace = SOAP_NAMESPACE)]
            public string Text;
        }

        [Serializable]
        public class FaultDetail
        {
            [XmlAnyElement]
            public XmlElement[] Any;

            [XmlText]
            public string[] TextNodes;

            /// <summary>
            /// The text of the detail, such as the URI of a wsman:FaultDetail.
            /// </summary>
            [XmlIgnore]
            public string Text
            {
                get
                {
                    string text = TextNodes == null ? string.Empty : string.Concat(TextNodes);
                    if (Any != null)
                    {
                        foreach (XmlElement element in Any)
                        {
                            text += element.InnerText;
                        }
                    }
                    return text.Trim();
                }
            }
        }
    }
}
