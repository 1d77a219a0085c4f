using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Class encapsulating AMT_PETFilterSetting
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PETFilterSetting")]
    [XmlRoot("AMT_PETFilterSetting", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_PETFilterSetting", IsNullable = false)]
    public class AMT_PETFilterSetting : CIM_SettingData
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AMT_PETFilterSetting()
            : base()
        {
        }

        /// <summary>
        /// Constructor from XML
        /// </summary>
        /// <param name="xml">
        /// XML used for deserializing 
        /// </param>
        public AMT_PETFilterSetting(String xml)
            : base(null as IWSManClient)
        {
            // The base constructor runs first with a null client. Every field then comes from the
            // XML text.
            Deserialize(xml);
        }

        /// <summary>
        /// Constructor using WS-Management client
        /// </summary>
        /// <param name="client">
        /// WS-Management client
        /// </param>
        public AMT_PETFilterSetting(IWSManClient client)
            : base(client)
        {
        }

        ///<summary>
        /// Exposes the default IPMI I2C address that should be used to send alerts when this event filter entry is matched.
        ///</summary>
        [CimField(false, true)]
        public virtual Byte DeviceAddress
        {
            // Unlike AMT_PETCapabilities, the fields here have no Remove or Exist members, so this
            // class offers no way to test whether a field is present before reading it. The value
            // is stored as a decimal byte, 0 to 255.
            get { return Byte.Parse(this["DeviceAddress"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("DeviceAddress", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This indicates whether or not this filter are enabled
        ///</summary>
        [CimField(false, true)]
        public virtual Boolean EnableFilter
        {
            // Boolean.Parse reads the flag in any letter case. The setter writes lowercase "true"
            // or "false", the form the XML carries.
            get { return Boolean.Parse(this["EnableFilter"][0]); }
            set { SetOrAddField("EnableFilter", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This specifies the "device ID" of the hardware that has generated a platform event and that the Event Filter's
        /// EntityInstance must match or Else 0xFF for any instance.
        ///</summary>
        [CimField(false, true)]
        public virtual Byte Entity
        {
            // The wildcard 0xFF for any entity is stored as "255".
            get { return Byte.Parse(this["Entity"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("Entity", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// Specifies the instance of the entity as returned from the BMC, else
        /// 0xFF for any instance.
        ///</summary>
        [CimField(false, true)]
        public virtual Byte EntityInstance
        {
            // 0xFF, meaning any instance, round-trips as "255".
            get { return Byte.Parse(this["EntityInstance"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EntityInstance", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This specifies an event offset which generates an alert, or 0xFF for any event.
        ///</summary>
        [CimField(false, true)]
        public virtual Byte EventOffset
        {
            // The wildcard 0xFF for any event is stored as "255".
            get { return Byte.Parse(this["EventOffset"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventOffset", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This specifies the Sensor Type as defined in the Intelligent Platform Management Interface (IPMI) Specification that will
        /// generate an alert, or 0xFF for any sensor type. 
        ///
        /// Sensor Type    Description
        /// E3h            BMC Generated
        /// E4h            Watchdog 2
        /// E5h            OS stop /shutdown
        /// E6h            OS Boot
        /// E8h            Unspecified
        ///</summary>
        [CimField(false, true)]
        public virtual Byte EventSensorType
        {
            // The codes above are listed in hex but stored in decimal. For example, E3h becomes
            // "227" and E8h becomes "232".
            get { return Byte.Parse(this["EventSensorType"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventSensorType", value.ToString(CultureInfo.InvariantCulture)); }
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
        [CimField(false, true)]
        public virtual Byte EventSeverity
        {
            // Apart from 0x00 and 0xFF, each severity code is a single bit. 0x04 is written "4",
            // and 0xFF is written "255".
            get { return Byte.Parse(this["EventSeverity"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventSeverity", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This exposes the source of an event as defined in IPMI interface specification. ( 0x00 = BIOS, 0x01= BIOS(SMI), 0x02=SM, 0x03=OEM)
        ///</summary>
        [CimField(false, true)]
        public virtual Byte EventSourceType
        {
            // Source codes 0x00 to 0x03 are stored as "0" to "3".
            get { return Byte.Parse(this["EventSourceType"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventSourceType", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This specifies an event type that generates an alert, or 0xFF for any event type.
        ///</summary>
        [CimField(false, true)]
        public virtual Byte EventType
        {
            // The wildcard 0xFF for any event type is stored as "255".
            get { return Byte.Parse(this["EventType"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("EventType", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This indicates whether an event should be written in to the event log or not.
        ///</summary>
        [CimField(false, true)]
        public virtual Boolean LogOnEvent
        {
            // The setter writes lowercase "true" or "false". Any other stored text makes the
            // getter throw FormatException.
            get { return Boolean.Parse(this["LogOnEvent"][0]); }
            set { SetOrAddField("LogOnEvent", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// Description: This indicates whether the filter matches OEM Events.
        ///</summary>
        [CimField(false, true)]
        public virtual Boolean OEMFilter
        {
            // This is read and written like the other flags: lowercase on write, any letter case
            // on read.
            get { return Boolean.Parse(this["OEMFilter"][0]); }
            set { SetOrAddField("OEMFilter", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This represents the corresponding field in the filter table entry of the remote management
        /// controller. It is used to identify a filter entry that can be referenced by the event
        /// filter policies.
        ///</summary>
        [CimField(false, true)]
        public virtual Byte PolicyID
        {
            // The ID is held in one byte, so it ranges from 0 to 255. It is written in decimal.
            get { return Byte.Parse(this["PolicyID"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("PolicyID", value.ToString(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// Description: This indicates whether an alert should be sent or not when an event is received and matched with this filter.
        ///</summary>
        [CimField(false, true)]
        public virtual Boolean SendAlert
        {
            // This is a lowercase boolean text, like the other flags.
            get { return Boolean.Parse(this["SendAlert"][0]); }
            set { SetOrAddField("SendAlert", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
        }

        ///<summary>
        /// This specifies the sensor number that must generate an alert, or 0xFF for any sensor.
        ///</summary>
        [CimField(false, true)]
        public virtual Byte SensorNumber
        {
            // The wildcard 0xFF for any sensor is stored as "255".
            get { return Byte.Parse(this["SensorNumber"][0], CultureInfo.InvariantCulture); }
            set { SetOrAddField("SensorNumber", value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Enumerates instances of AMT_PETFilterSetting
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PETFilterSetting> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_PETFilterSetting>(CimBase.Enumerate<AMT_PETFilterSetting>(client, cimKeys));
        }

        /// <summary>
        /// Enumerates all instances of AMT_PETFilterSetting
        /// </summary>
        /// <returns>
        /// Collection of instances
        /// </returns>
        public static new Collection<AMT_PETFilterSetting> Enumerate(IWSManClient client)
        {
            return new Collection<AMT_PETFilterSetting>(CimBase.Enumerate<AMT_PETFilterSetting>(client));
        }

        /// <summary>
        /// Deletes instances of AMT_PETFilterSetting
        /// </summary>
        public static new void Delete(IWSManClient client)
        {
            // `new` hides the inherited Delete. The type argument fixes which class's instances
            // are deleted.
            CimBase.Delete<AMT_PETFilterSetting>(client);
        }
        

        /// <summary>
        /// WS-Management clients for interacting with AMT_PETFilterSetting
        /// </summary>
        public class CimKeys : CIM_SettingData.CimKeys
        {
            /// <summary>
            /// Default constructor
            /// </summary>
            public CimKeys() : base() {}
        }
    }
}
