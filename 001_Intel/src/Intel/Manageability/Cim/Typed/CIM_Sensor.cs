/*
 * Exposes sensor properties on top of CIM_LogicalDevice, all kept as text in the inherited field
 * store. Every property here is optional, so each has an Exist check and a Remove method working
 * on the same field name; callers can test Exist before reading a field that may be absent.
 * Numbers are stored as invariant-culture text and parsed back on each read, and the string array
 * is converted through CimTypesUtils. The statics delegate enumeration and deletion to the generic
 * base helpers with this type.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Reflection;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Untyped;
using System.Globalization;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Sensor")]
    [XmlRootAttribute("CIM_Sensor", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Sensor", IsNullable = false)]
    public class CIM_Sensor : CIM_LogicalDevice
    {
        public CIM_Sensor()
        {
        }
        /// <summary>
        /// Casting null to IWSManClient selects the client constructor of the base chain;
        /// Deserialize then fills the fields from the XML.
        /// </summary>
        public CIM_Sensor(string xml)
            : base(null as IWSManClient)
        {
            this.Deserialize(xml);
        }
        public CIM_Sensor(IWSManClient client)
            : base(client)
        {
        }

    /// <summary>
    /// Removes the field by name; CurrentStateExist checks the same name, so the two must stay in
    /// step if the field is renamed.
    /// </summary>
    public virtual void RemoveCurrentState()
    {
        this.RemoveField("CurrentState");
    }

    public virtual bool CurrentStateExist
    {
        get
        {
            return this.ContainsField("CurrentState");
        }
    }
        [CimField(false, false)]
        public virtual string CurrentState
        {
            get
            {
                // Returns the first stored value as-is, with no parsing.
                string result = base.GetField("CurrentState")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("CurrentState", value);
            }
        }

    public virtual void RemoveOtherSensorTypeDescription()
    {
        this.RemoveField("OtherSensorTypeDescription");
    }

    public virtual bool OtherSensorTypeDescriptionExist
    {
        get
        {
            return this.ContainsField("OtherSensorTypeDescription");
        }
    }
        [CimField(false, false)]
        public virtual string OtherSensorTypeDescription
        {
            get
            {
                string result = base.GetField("OtherSensorTypeDescription")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("OtherSensorTypeDescription", value);
            }
        }

    public virtual void RemovePollingInterval()
    {
        this.RemoveField("PollingInterval");
    }

    public virtual bool PollingIntervalExist
    {
        get
        {
            return this.ContainsField("PollingInterval");
        }
    }
        [CimField(false, false)]
        public virtual ulong PollingInterval
        {
            get
            {
                string value = base["PollingInterval"][0];
                // Parsed with the invariant culture, so the text is read the same under any
                // locale. For example, "5000" gives 5000, "abc" throws FormatException, and "-1"
                // throws OverflowException.
                return ulong.Parse(value, CultureInfo.InvariantCulture);
            }
            set
            {
                // Written with the invariant culture so the stored digits match what the getter
                // parses.
                base.SetOrAddField("PollingInterval", value.ToString(CultureInfo.InvariantCulture));
            }
        }

    public virtual void RemovePossibleStates()
    {
        this.RemoveField("PossibleStates");
    }

    public virtual bool PossibleStatesExist
    {
        get
        {
            return this.ContainsField("PossibleStates");
        }
    }
        [CimField(false, false)]
        public virtual string[] PossibleStates
        {
            get
            {
                string[] strings = base["PossibleStates"];
                // Takes every stored value, not just the first, and converts them with
                // CimTypesUtils.
                return CimTypesUtils.StringArrayToArray<string>(strings);
            }
            set
            {
                string[] strings = CimTypesUtils.ArrayToStringArray<string>(value);
                // The converted array is passed to SetOrAddField as one multi-valued field.
                base.SetOrAddField("PossibleStates", strings);
            }
        }

    public virtual void RemoveSensorType()
    {
        this.RemoveField("SensorType");
    }

    public virtual bool SensorTypeExist
    {
        get
        {
            return this.ContainsField("SensorType");
        }
    }
        [CimField(false, false)]
        public virtual ushort SensorType
        {
            get
            {
                string value = base["SensorType"][0];
                // ushort holds 0 to 65535, so stored text such as "70000" makes Parse throw
                // OverflowException.
                return ushort.Parse(value, CultureInfo.InvariantCulture);
            }
            set
            {
                // Stored as invariant-culture digits, such as 2 written as "2".
                base.SetOrAddField("SensorType", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_Sensor> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // Wraps the generic base result in a Collection of CIM_Sensor.
            return new Collection<CIM_Sensor>(Enumerate<CIM_Sensor>(client, cimKeys));
        }

        public static Collection<CIM_Sensor> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Sensor>(Enumerate<CIM_Sensor>(client));
        }

        public static void Delete(IWSManClient client)
        {
            Delete<CIM_Sensor>(client);
        }

        public new class CimKeys : CIM_LogicalDevice.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
