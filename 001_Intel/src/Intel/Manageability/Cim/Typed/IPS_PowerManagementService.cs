using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of IPS_PowerManagementService, the service that moves the host OS in and out of its
    /// power saving (connected standby) state.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_PowerManagementService")]
    [XmlRootAttribute("IPS_PowerManagementService", Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_PowerManagementService", IsNullable = false)]
    public class IPS_PowerManagementService : CIM_Service
    {
        public IPS_PowerManagementService()
        {
        }

        public IPS_PowerManagementService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public IPS_PowerManagementService(IWSManClient client)
            : base(client)
        {
        }

        public enum OSPowerSavingStateValues
        {
            Unknown = 0,
            Unsupported = 1,
            Full_Power = 2,
            Connected_Standby = 3
        }

        public virtual void RemoveOSPowerSavingState()
        {
            RemoveField("OSPowerSavingState");
        }

        public virtual bool OSPowerSavingStateExist
        {
            get
            {
                return ContainsField("OSPowerSavingState");
            }
        }

        [CimField(false, false)]
        public virtual ushort OSPowerSavingState
        {
            get
            {
                return ushort.Parse(this["OSPowerSavingState"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("OSPowerSavingState", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual uint RequestOSPowerSavingStateChange(ushort? inOSPowerSavingState, CimReference inManagedElement, CimDateTime inTime, CimDateTimeInterval inTimeoutPeriod, out CimReference outJob)
        {
            RequestOSPowerSavingStateChange_INPUT input = new RequestOSPowerSavingStateChange_INPUT(XmlNamespace);
            if (inOSPowerSavingState.HasValue)
            {
                input.OSPowerSavingState = inOSPowerSavingState.Value;
            }
            if (inManagedElement != null)
            {
                input.ManagedElement = inManagedElement;
            }
            if (inTime != null)
            {
                input.Time = inTime;
            }
            if (inTimeoutPeriod != null)
            {
                input.TimeoutPeriod = inTimeoutPeriod;
            }
            RequestOSPowerSavingStateChange_OUTPUT output;
            uint returnValue = Invoke("RequestOSPowerSavingStateChange", input, out output);
            outJob = output.ContainsField("Job") ? output.Job : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_PowerManagementService", IsNullable = false)]
        private class RequestOSPowerSavingStateChange_INPUT : CimParams
        {
            public RequestOSPowerSavingStateChange_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual ushort OSPowerSavingState
            {
                set
                {
                    SetOrAddField("OSPowerSavingState", value.ToString(CultureInfo.InvariantCulture));
                }
            }

            [CimField(false, true)]
            public virtual CimReference ManagedElement
            {
                set
                {
                    SetOrAddField("ManagedElement", value.Serialize(false));
                }
            }

            [CimField(false, true)]
            public virtual CimDateTime Time
            {
                set
                {
                    SetOrAddField("Time", value.ToString());
                }
            }

            [CimField(false, true)]
            public virtual CimDateTimeInterval TimeoutPeriod
            {
                set
                {
                    SetOrAddField("TimeoutPeriod", value.ToString());
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_PowerManagementService", IsNullable = false)]
        private class RequestOSPowerSavingStateChange_OUTPUT : CimParams
        {
            public RequestOSPowerSavingStateChange_OUTPUT()
                : base("")
            {
            }

            [CimField(false, false)]
            public virtual CimReference Job
            {
                get
                {
                    return new CimReference("Job", XmlNamespace, GetField("Job")[0]);
                }
            }
        }

        public static Collection<IPS_PowerManagementService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<IPS_PowerManagementService>(CimBase.Enumerate<IPS_PowerManagementService>(client, cimKeys));
        }

        public static Collection<IPS_PowerManagementService> Enumerate(IWSManClient client)
        {
            return new Collection<IPS_PowerManagementService>(CimBase.Enumerate<IPS_PowerManagementService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<IPS_PowerManagementService>(client);
        }


        /// <summary>
        /// Keys that pick IPS_PowerManagementService instances.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
