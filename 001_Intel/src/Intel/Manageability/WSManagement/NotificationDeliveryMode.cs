using System.Xml.Serialization;

namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// WS-Eventing Delivery modes.
    /// </summary>
    public enum NotificationDeliveryMode
    {
        #region Delivery modes
        /// <summary>
        /// Push delivery mode.
        /// </summary>
        [XmlEnum(Name = "http://schemas.dmtf.org/wbem/wsman/1/wsman/Push")]
        WSMAN_DELIVERY_PUSH,

        /// <summary>
        /// Push with ack delivery mode.
        /// </summary>
        [XmlEnum(Name = "http://schemas.dmtf.org/wbem/wsman/1/wsman/PushWithAck")]
        WSMAN_DELIVERY_PUSHWITHACK,

        /// <summary>
        /// Events delivery mode.
        /// </summary>
        [XmlEnum(Name = "http://schemas.dmtf.org/wbem/wsman/1/wsman/Events")]
        WSMAN_DELIVERY_EVENTS,

        /// <summary>
        /// Pull delivery mode.
        /// </summary>
        [XmlEnum(Name = "http://schemas.dmtf.org/wbem/wsman/1/wsman/Pull")]
        WSMAN_DELIVERY_PULL
        
        #endregion
    }
}
