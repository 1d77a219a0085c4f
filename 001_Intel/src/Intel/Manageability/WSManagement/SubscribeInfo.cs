using System.Collections.Generic;
using System.Xml.Serialization;
using Intel.Manageability.Cim;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// The WS-Eventing Subscribe request body: how and where events are delivered. Keys pick the
    /// instance subscribed to and go in the request header.
    /// </summary>
    [XmlRoot("Subscribe", Namespace = EVENTING_NAMESPACE)]
    public class SubscribeInfo
    {
        public const string EVENTING_NAMESPACE = "http://schemas.xmlsoap.org/ws/2004/08/eventing";

        [XmlElement(Namespace = EVENTING_NAMESPACE)]
        public DeliveryType Delivery = new DeliveryType();

        [XmlIgnore]
        public IEnumerable<Key> Keys;

        public class DeliveryType
        {
            [XmlAttribute]
            public NotificationDeliveryMode Mode;

            [XmlElement(Namespace = EVENTING_NAMESPACE)]
            public ReplyTo NotifyTo;
        }
    }
}
