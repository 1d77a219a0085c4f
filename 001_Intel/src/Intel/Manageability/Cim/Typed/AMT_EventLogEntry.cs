/*
 * Wraps one CIM log entry as a typed object whose PET trap fields are kept as named string values
 * in the inherited field store and converted on each property access. Every field has three
 * members that use the same field name: a Remove method, an Exist property, and a typed property
 * whose setter writes the value as text. Nine fields are single bytes, read with Byte.Parse under
 * the invariant culture from the first stored value. EventData is a byte array converted to and
 * from a string array through CimTypesUtils. Static Enumerate and Delete hand off to the generic
 * base-class versions for this type.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// The XmlType and XmlRoot attributes bind the class to the AMT_EventLogEntry schema namespace,
    /// so XmlSerializer only maps an AMT_EventLogEntry element in that namespace onto this type.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EventLogEntry")]
    [XmlRootAttribute("AMT_EventLogEntry", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EventLogEntry", IsNullable=false)]
    public class AMT_EventLogEntry : CIM_LogEntry
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor, and this one provides it without
        /// attaching a client.
        /// </summary>
        public AMT_EventLogEntry(){}

        /// <summary>
        /// Builds an instance from XML text with no client: the base constructor runs first with a
        /// null client, then Deserialize fills the fields from the text. The cast on null selects
        /// the base constructor that takes a client.
        /// </summary>
        public AMT_EventLogEntry(string xml): base((Intel.Manageability.WSManagement.IWSManClient)null)
        {
            Deserialize(xml);
        }

        /// <summary>
        /// Attaches the given client through the base constructor; no fields are set here.
        /// </summary>
        public AMT_EventLogEntry(Intel.Manageability.WSManagement.IWSManClient client) : base(client){}

        /// <summary>
        /// RemoveDeviceAddress, DeviceAddressExist and the DeviceAddress property all use the
        /// literal "DeviceAddress", so renaming the field means changing all three strings
        /// together.
        /// </summary>
        public virtual void RemoveDeviceAddress()
        {
            RemoveField("DeviceAddress");
        }

        /// <summary>
        /// Check this before reading DeviceAddress when the field may be absent, because the getter
        /// indexes the first stored value without testing for it.
        /// </summary>
        public virtual bool DeviceAddressExist
        {
            get
            {
                return ContainsField("DeviceAddress");
            }
        }

        /// <summary>
        ///DeviceAddress field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte DeviceAddress
        {
            get
            {
                // Parses the first stored value as an unsigned byte in invariant-culture digits.
                // For example, "12" gives 12, "256" makes Byte.Parse throw OverflowException, and
                // non-numeric text throws FormatException.
                return Byte.Parse(this["DeviceAddress"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // Writes the value in invariant-culture decimal form, so 12 is stored as "12", the
                // same form the getter parses.
                SetOrAddField("DeviceAddress", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEntity()
        {
            RemoveField("Entity");
        }

        public virtual bool EntityExist
        {
            get
            {
                return ContainsField("Entity");
            }
        }

        /// <summary>
        ///Entity field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte Entity
        {
            get
            {
                // The setter can only write 0 to 255, but this getter parses whatever text is
                // stored and throws if it is not a decimal number in that range.
                return Byte.Parse(this["Entity"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // SetOrAddField is called without any EntityExist check, so a write needs no prior
                // test for the field.
                SetOrAddField("Entity", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEntityInstance()
        {
            RemoveField("EntityInstance");
        }

        public virtual bool EntityInstanceExist
        {
            get
            {
                return ContainsField("EntityInstance");
            }
        }

        /// <summary>
        ///EntityInstance field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte EntityInstance
        {
            get
            {
                // Reads through the indexer this[...] like the other byte fields, while the
                // string-valued properties elsewhere use GetField.
                return Byte.Parse(this["EntityInstance"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("EntityInstance", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEventData()
        {
            RemoveField("EventData");
        }

        public virtual bool EventDataExist
        {
            get
            {
                return ContainsField("EventData");
            }
        }

        /// <summary>
        ///EventData field of PET Trap format
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte[] EventData
        {
            get
            {
                // Passes every stored string for the field to CimTypesUtils.StringArrayToArray,
                // not only the first, which sets EventData apart from the single-byte fields.
                return CimTypesUtils.StringArrayToArray<byte>(this["EventData"]);
            }
            set
            {
                // The byte array is turned into strings first because the field store is written
                // with string values. The array overload of SetOrAddField then stores them all
                // under EventData.
                string[] array = CimTypesUtils.ArrayToStringArray(value);
                SetOrAddField("EventData", array);
            }
        }

        public virtual void RemoveEventOffset()
        {
            RemoveField("EventOffset");
        }

        public virtual bool EventOffsetExist
        {
            get
            {
                return ContainsField("EventOffset");
            }
        }

        /// <summary>
        ///EventOffset field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte EventOffset
        {
            get
            {
                // An absent EventOffset is not handled here; test EventOffsetExist first when the
                // entry may lack it.
                return Byte.Parse(this["EventOffset"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("EventOffset", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEventSensorType()
        {
            RemoveField("EventSensorType");
        }

        public virtual bool EventSensorTypeExist
        {
            get
            {
                return ContainsField("EventSensorType");
            }
        }

        /// <summary>
        ///EventSensorType field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte EventSensorType
        {
            get
            {
                // Byte.Parse with the invariant culture reads plain decimal digits, so a value
                // such as "7" gives 7 whatever the current culture is.
                return Byte.Parse(this["EventSensorType"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("EventSensorType", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEventSeverity()
        {
            RemoveField("EventSeverity");
        }

        public virtual bool EventSeverityExist
        {
            get
            {
                return ContainsField("EventSeverity");
            }
        }

        /// <summary>
        ///EventSeverity field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte EventSeverity
        {
            get
            {
                // EventSeverity is read exactly like the other scalar PET fields: the first stored
                // value is parsed into a byte.
                return Byte.Parse(this["EventSeverity"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("EventSeverity", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEventSourceType()
        {
            RemoveField("EventSourceType");
        }

        public virtual bool EventSourceTypeExist
        {
            get
            {
                return ContainsField("EventSourceType");
            }
        }

        /// <summary>
        ///EventSourceType field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte EventSourceType
        {
            get
            {
                return Byte.Parse(this["EventSourceType"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // The invariant culture keeps the stored text free of culture-specific digits or
                // signs, which matches what the getter parses.
                SetOrAddField("EventSourceType", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveEventType()
        {
            RemoveField("EventType");
        }

        public virtual bool EventTypeExist
        {
            get
            {
                return ContainsField("EventType");
            }
        }

        /// <summary>
        ///EventType field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte EventType
        {
            get
            {
                // The result is a raw byte; no mapping to named event types is done in this class.
                return Byte.Parse(this["EventType"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("EventType", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveSensorNumber()
        {
            RemoveField("SensorNumber");
        }

        public virtual bool SensorNumberExist
        {
            get
            {
                return ContainsField("SensorNumber");
            }
        }

        /// <summary>
        ///SensorNumber field of PET Trap format
        /// </summary>
        /// <value>Cim type is uint8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte SensorNumber
        {
            get
            {
                return Byte.Parse(this["SensorNumber"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // Every scalar setter in this class writes a single string value, which the
                // matching getter reads back at index 0.
                SetOrAddField("SensorNumber", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }



        /// <summary>
        /// Passes the keys to the generic Enumerate for this type and wraps what it returns in a
        /// Collection&lt;AMT_EventLogEntry&gt;. The parameter is typed as the base CimKeys, so any
        /// key set compiles.
        /// </summary>
        public static Collection<AMT_EventLogEntry> Enumerate(Intel.Manageability.WSManagement.IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_EventLogEntry>(Enumerate<AMT_EventLogEntry>(client, cimKeys));
        }

        /// <summary>
        /// Same as the overload above, but passes no keys.
        /// </summary>
        public static Collection<AMT_EventLogEntry> Enumerate(Intel.Manageability.WSManagement.IWSManClient client)
        {
            return new Collection<AMT_EventLogEntry>(Enumerate<AMT_EventLogEntry>(client));
        }

        /// <summary>
        /// Calls the generic Delete for this type with only the client, and no keys or instance
        /// fields.
        /// </summary>
        public static void Delete(Intel.Manageability.WSManagement.IWSManClient client)
        {
            Delete<AMT_EventLogEntry>(client);
        }

        /// <summary>
        /// Hides the base CimKeys with an empty subclass, so this type's keys are exactly the
        /// inherited ones.
        /// </summary>
        public new class CimKeys : CIM_LogEntry.CimKeys
        {
        }
    }
}
