using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_AlarmClockOccurrence, one alarm of the firmware alarm clock: when it first
    /// fires, how often it repeats and whether it is deleted once done; InstanceID is its key.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_AlarmClockOccurrence")]
    [XmlRootAttribute("IPS_AlarmClockOccurrence", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_AlarmClockOccurrence", IsNullable = false)]
    public class IPS_AlarmClockOccurrence : CIM_ManagedElement
    {
        public IPS_AlarmClockOccurrence()
        {
        }

        public IPS_AlarmClockOccurrence(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_AlarmClockOccurrence(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveDeleteOnCompletion()
        {
            RemoveField("DeleteOnCompletion");
        }

        public virtual bool DeleteOnCompletionExist
        {
            get
            {
                return ContainsField("DeleteOnCompletion");
            }
        }

        [CimField(false, false)]
        public virtual bool DeleteOnCompletion
        {
            get
            {
                return bool.Parse(this["DeleteOnCompletion"][0]);
            }
            set
            {
                SetOrAddField("DeleteOnCompletion", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }

        [CimField(true, true)]
        public override string InstanceID
        {
            get
            {
                return GetField("InstanceID")[0];
            }
            set
            {
                SetOrAddField("InstanceID", value);
            }
        }

        public virtual void RemoveInterval()
        {
            RemoveField("Interval");
        }

        public virtual bool IntervalExist
        {
            get
            {
                return ContainsField("Interval");
            }
        }

        [CimField(false, false)]
        public virtual CimDateTimeInterval Interval
        {
            get
            {
                return (CimDateTimeInterval)CimDateTime.Parse(this["Interval"][0]);
            }
            set
            {
                SetOrAddField("Interval", value.ToString());
            }
        }

        public virtual void RemoveStartTime()
        {
            RemoveField("StartTime");
        }

        public virtual bool StartTimeExist
        {
            get
            {
                return ContainsField("StartTime");
            }
        }

        [CimField(false, false)]
        public virtual CimDateTime StartTime
        {
            get
            {
                return CimDateTime.Parse(this["StartTime"][0]);
            }
            set
            {
                SetOrAddField("StartTime", value.ToString());
            }
        }

        public static Collection<IPS_AlarmClockOccurrence> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_AlarmClockOccurrence>(CimBase.Enumerate<IPS_AlarmClockOccurrence>(client, cimKeys));
        }

        public static Collection<IPS_AlarmClockOccurrence> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_AlarmClockOccurrence>(CimBase.Enumerate<IPS_AlarmClockOccurrence>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_AlarmClockOccurrence>(client);
        }


        public static void Delete(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            CimBase.Delete<IPS_AlarmClockOccurrence>(client, cimKeys);
        }

        /// <summary>
        /// Keys that pick IPS_AlarmClockOccurrence instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual string InstanceID
            {
                get
                {
                    return GetKey("InstanceID");
                }
                set
                {
                    SetOrAddKey("InstanceID", value);
                }
            }
        }
    }
}
