using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Class encapsulating AMT_PETCapabilities
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PETCapabilities")]
    [XmlRoot("AMT_PETCapabilities", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PETCapabilities", IsNullable = false)]
    public class AMT_PETCapabilities : CIM_Capabilities
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AMT_PETCapabilities()
            : base()
        {
        }

        /// <summary>
        /// Constructor from XML
        /// </summary>
        /// <param name="xml">
        /// XML used for deserializing 
        /// </param>
        public AMT_PETCapabilities(String xml)
            : base(null as IWSManClient)
        {
            // The base constructor runs first with a null client, so this instance has no client.
            // Deserialize then fills every field from the XML text.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor using WS-Management client
        /// </summary>
        /// <param name="client">
        /// WS-Management client
        /// </param>
        public AMT_PETCapabilities(IWSManClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Removes property AssertionEvent
        /// </summary>
        public virtual void RemoveAssertionEvent()
        {
            // The field name is written out separately in RemoveAssertionEvent,
            // AssertionEventExist and both accessors. All four must use the same spelling, or they
            // refer to different fields. The same holds for every property below.
            RemoveField("AssertionEvent");
        }

        /// <summary>
        /// Checks if property AssertionEvent exists
        /// </summary>
        public virtual bool AssertionEventExist
        {
            // When the field may be absent, check this before reading AssertionEvent, because the
            // getter takes the first stored value without testing for it.
            get { return ContainsField("AssertionEvent"); }
        }

        ///<summary>
        /// This indicates whether AlertPolicyEntry alerts should be generated for Assertion events.
        ///</summary>
        [CimField(false, false)]
        public virtual Boolean AssertionEvent
        {
            // Boolean.Parse ignores letter case, so "true" and "True" both read as true. Any other
            // text throws FormatException.
            get { return Boolean.Parse(this["AssertionEvent"][0]); }
            // Boolean.ToString yields "True" or "False". Lowering it stores "true" or "false", the
            // form the XML carries. The invariant culture keeps the lowering independent of the
            // current culture.
            set { SetOrAddField("AssertionEvent", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property DeassertionEvent
        /// </summary>
        public virtual void RemoveDeassertionEvent()
        {
            RemoveField("DeassertionEvent");
        }

        /// <summary>
        /// Checks if property DeassertionEvent exists
        /// </summary>
        public virtual bool DeassertionEventExist
        {
            get { return ContainsField("DeassertionEvent"); }
        }

        ///<summary>
        /// This indicates whether AlertPolicyEntry alerts should be generated for Deassertion events.
        ///</summary>
        [CimField(false, false)]
        public virtual Boolean DeassertionEvent
        {
            // This is parsed like AssertionEvent: only "true" or "false", in any letter case.
            get { return Boolean.Parse(this["DeassertionEvent"][0]); }
            // This is written in lowercase for the same reason as AssertionEvent.
            set { SetOrAddField("DeassertionEvent", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property DeviceAddress
        /// </summary>
        public virtual void RemoveDeviceAddress()
        {
            RemoveField("DeviceAddress");
        }

        /// <summary>
        /// Checks if property DeviceAddress exists
        /// </summary>
        public virtual bool DeviceAddressExist
        {
            get { return ContainsField("DeviceAddress"); }
        }

        ///<summary>
        /// This property exposes the default IPMI I2C address of the remote management controller.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte DeviceAddress
        {
            // The stored text is a decimal byte read with the invariant culture. A value above 255
            // throws OverflowException, and hex text such as "0x20" throws FormatException.
            get { return Byte.Parse(this["DeviceAddress"][0], CultureInfo.InvariantCulture); }
            // The value is always written in decimal, never hex. For example, address 0x20 is
            // stored as "32".
            set { SetOrAddField("DeviceAddress", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property Entity
        /// </summary>
        public virtual void RemoveEntity()
        {
            RemoveField("Entity");
        }

        /// <summary>
        /// Checks if property Entity exists
        /// </summary>
        public virtual bool EntityExist
        {
            get { return ContainsField("Entity"); }
        }

        ///<summary>
        /// This specifies the "device ID" of the hardware that has generated a platform event and that the AlertPolicyEntry's
        /// EntityInstance must match or Else 0xFF for any instance.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte Entity
        {
            // The wildcard 0xFF for any entity is stored as "255" and read back from it.
            get { return Byte.Parse(this["Entity"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("Entity", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property EntityInstance
        /// </summary>
        public virtual void RemoveEntityInstance()
        {
            RemoveField("EntityInstance");
        }

        /// <summary>
        /// Checks if property EntityInstance exists
        /// </summary>
        public virtual bool EntityInstanceExist
        {
            get { return ContainsField("EntityInstance"); }
        }

        ///<summary>
        /// Specifies the instance of the entity as returned from the BMC, else
        /// 0xFF for any instance.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte EntityInstance
        {
            // 0xFF, meaning any instance, round-trips as the text "255".
            get { return Byte.Parse(this["EntityInstance"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EntityInstance", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property EventOffset
        /// </summary>
        public virtual void RemoveEventOffset()
        {
            RemoveField("EventOffset");
        }

        /// <summary>
        /// Checks if property EventOffset exists
        /// </summary>
        public virtual bool EventOffsetExist
        {
            get { return ContainsField("EventOffset"); }
        }

        ///<summary>
        /// This specifies an event offset which generates an alert, or 0xFF for any event.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte EventOffset
        {
            // 0xFF, meaning any event, is stored as "255". A stored value outside 0 to 255 cannot
            // be read.
            get { return Byte.Parse(this["EventOffset"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventOffset", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property EventSensorType
        /// </summary>
        public virtual void RemoveEventSensorType()
        {
            RemoveField("EventSensorType");
        }

        /// <summary>
        /// Checks if property EventSensorType exists
        /// </summary>
        public virtual bool EventSensorTypeExist
        {
            get { return ContainsField("EventSensorType"); }
        }

        ///<summary>
        /// This specifies the Sensor Type as defined in the Intelligent Platform Management Interface (IPMI) Specification that will
        /// generate an alert, or 0xFF for any sensor type.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte EventSensorType
        {
            // Sensor types are written in decimal. The wildcard 0xFF becomes "255".
            get { return Byte.Parse(this["EventSensorType"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventSensorType", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property EventSeverity
        /// </summary>
        public virtual void RemoveEventSeverity()
        {
            RemoveField("EventSeverity");
        }

        /// <summary>
        /// Checks if property EventSeverity exists
        /// </summary>
        public virtual bool EventSeverityExist
        {
            get { return ContainsField("EventSeverity"); }
        }

        ///<summary>
        /// This exposes an event's current severity level as defined in the IPMI interface specification.
        ///
        /// 0xFF = Unspecified
        /// 0x00 = Info - Information
        /// 0x01 = OK
        /// 0x02 = Minor Failure
        /// 0x04 = Major Failure
        /// 0x08 = Critical Failure / Down
        /// 0x10 = Non-recoverable
        ///</summary>
        [CimField(false, false)]
        public virtual Byte EventSeverity
        {
            // Apart from 0x00 and 0xFF, each severity code is a single bit. They travel in
            // decimal: 0x10 (Non-recoverable) is written "16", and 0x08 is written "8".
            get { return Byte.Parse(this["EventSeverity"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventSeverity", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property EventSourceType
        /// </summary>
        public virtual void RemoveEventSourceType()
        {
            RemoveField("EventSourceType");
        }

        /// <summary>
        /// Checks if property EventSourceType exists
        /// </summary>
        public virtual bool EventSourceTypeExist
        {
            get { return ContainsField("EventSourceType"); }
        }

        ///<summary>
        /// This exposes the source of an event as defined in IPMI interface specification. ( 0x00 = BIOS, 0x01= BIOS(SMI), 0x02=SM, 0x03=OEM)
        ///</summary>
        [CimField(false, false)]
        public virtual Byte EventSourceType
        {
            // The listed source codes 0x00 to 0x03 are stored as "0" to "3".
            get { return Byte.Parse(this["EventSourceType"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventSourceType", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property EventType
        /// </summary>
        public virtual void RemoveEventType()
        {
            RemoveField("EventType");
        }

        /// <summary>
        /// Checks if property EventType exists
        /// </summary>
        public virtual bool EventTypeExist
        {
            get { return ContainsField("EventType"); }
        }

        ///<summary>
        /// This specifies an event type that generates an alert, or 0xFF for any event type.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte EventType
        {
            // The wildcard 0xFF for any event type is stored as "255".
            get { return Byte.Parse(this["EventType"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventType", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property Index
        /// </summary>
        public virtual void RemoveIndex()
        {
            RemoveField("Index");
        }

        /// <summary>
        /// Checks if property Index exists
        /// </summary>
        public virtual bool IndexExist
        {
            get { return ContainsField("Index"); }
        }

        ///<summary>
        /// This property exposes the number of individual events that the remote management controller's event filter tables an contain.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte Index
        {
            // This count is held in one byte, so it can never exceed 255.
            get { return Byte.Parse(this["Index"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("Index", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property IsLegacySensor
        /// </summary>
        public virtual void RemoveIsLegacySensor()
        {
            RemoveField("IsLegacySensor");
        }

        /// <summary>
        /// Checks if property IsLegacySensor exists
        /// </summary>
        public virtual bool IsLegacySensorExist
        {
            get { return ContainsField("IsLegacySensor"); }
        }

        ///<summary>
        /// Indicates whether this sensor is a legacy sensor or PEF sensor.
        ///
        /// True    Legacy Sensor 
        /// False   PEQ Sensor 
        ///</summary>
        [CimField(false, false)]
        public virtual Boolean IsLegacySensor
        {
            // True marks a legacy sensor. The text must read as "true" or "false".
            get { return Boolean.Parse(this["IsLegacySensor"][0]); }
            set { SetOrAddField("IsLegacySensor", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Removes property SensorNumber
        /// </summary>
        public virtual void RemoveSensorNumber()
        {
            RemoveField("SensorNumber");
        }

        /// <summary>
        /// Checks if property SensorNumber exists
        /// </summary>
        public virtual bool SensorNumberExist
        {
            get { return ContainsField("SensorNumber"); }
        }

        ///<summary>
        /// This specifies the sensor number that must generate an alert, or 0xFF for any sensor.
        ///</summary>
        [CimField(false, false)]
        public virtual Byte SensorNumber
        {
            // The wildcard 0xFF for any sensor is stored as "255".
            get { return Byte.Parse(this["SensorNumber"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("SensorNumber", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Enumerates instances of AMT_PETCapabilities
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PETCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // `new` hides the inherited static Enumerate. A call made through the base type name
            // reaches the base version instead. The results are returned as a Collection of this
            // class.
            return new Collection<AMT_PETCapabilities>(CimBase.Enumerate<AMT_PETCapabilities>(client, cimKeys));
        }

        /// <summary>
        /// Enumerates all instances of AMT_PETCapabilities
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PETCapabilities> Enumerate(IWSManClient client)
        {
            // This overload takes no keys, so it applies no key filter.
            return new Collection<AMT_PETCapabilities>(CimBase.Enumerate<AMT_PETCapabilities>(client));
        }

        /// <summary>
        /// Deletes instances of AMT_PETCapabilities
        /// </summary>
        public static new void Delete(IWSManClient client)
        {
            // `new` hides the inherited Delete. The type argument fixes which class's instances
            // are deleted.
            CimBase.Delete<AMT_PETCapabilities>(client);
        }
        

        /// <summary>
        /// WS-Management clients for interacting with AMT_PETCapabilities
        /// </summary>
        public class CimKeys : CIM_Capabilities.CimKeys
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            public CimKeys() : base() {}
        }
    }
}
