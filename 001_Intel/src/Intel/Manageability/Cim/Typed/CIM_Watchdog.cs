using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Watchdog, a timer that watches an entity and expires when the entity does not
    /// reset it within the timeout interval.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Watchdog")]
    [XmlRootAttribute("CIM_Watchdog", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Watchdog", IsNullable = false)]
    public class CIM_Watchdog : CIM_LogicalDevice
    {
        public CIM_Watchdog()
        {
        }

        public CIM_Watchdog(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Watchdog(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveMonitoredEntityDescription()
        {
            RemoveField("MonitoredEntityDescription");
        }

        public virtual bool MonitoredEntityDescriptionExist
        {
            get
            {
                return ContainsField("MonitoredEntityDescription");
            }
        }

        [CimField(false, false)]
        public virtual string MonitoredEntityDescription
        {
            get
            {
                return GetField("MonitoredEntityDescription")[0];
            }
            set
            {
                SetOrAddField("MonitoredEntityDescription", value);
            }
        }

        public virtual void RemoveTimeoutInterval()
        {
            RemoveField("TimeoutInterval");
        }

        public virtual bool TimeoutIntervalExist
        {
            get
            {
                return ContainsField("TimeoutInterval");
            }
        }

        [CimField(false, false)]
        public virtual uint TimeoutInterval
        {
            get
            {
                return uint.Parse(this["TimeoutInterval"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("TimeoutInterval", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_Watchdog> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Watchdog>(CimBase.Enumerate<CIM_Watchdog>(client, cimKeys));
        }

        public static Collection<CIM_Watchdog> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Watchdog>(CimBase.Enumerate<CIM_Watchdog>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Watchdog>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Watchdog instances.
        /// </summary>
        public new class CimKeys : CIM_LogicalDevice.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
