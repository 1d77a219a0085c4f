using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PowerManagementService, the service that changes the power state of a managed
    /// element.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PowerManagementService")]
    [XmlRootAttribute("CIM_PowerManagementService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PowerManagementService", IsNullable = false)]
    public class CIM_PowerManagementService : CIM_Service
    {
        public CIM_PowerManagementService()
        {
        }

        public CIM_PowerManagementService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PowerManagementService(IWSManClient client)
            : base(client)
        {
        }

        public virtual uint RequestPowerStateChange(ushort? inPowerState, CimReference inManagedElement, CimDateTime inTime, CimDateTimeInterval inTimeoutPeriod, out CimReference outJob)
        {
            RequestPowerStateChange_INPUT input = new RequestPowerStateChange_INPUT(XmlNamespace);
            if (inPowerState.HasValue)
            {
                input.PowerState = inPowerState.Value;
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
            RequestPowerStateChange_OUTPUT output;
            uint returnValue = Invoke("RequestPowerStateChange", input, out output);
            outJob = output.ContainsField("Job") ? output.Job : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PowerManagementService", IsNullable = false)]
        private class RequestPowerStateChange_INPUT : CimParams
        {
            public RequestPowerStateChange_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual ushort PowerState
            {
                set
                {
                    SetOrAddField("PowerState", value.ToString(CultureInfo.InvariantCulture));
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
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PowerManagementService", IsNullable = false)]
        private class RequestPowerStateChange_OUTPUT : CimParams
        {
            public RequestPowerStateChange_OUTPUT()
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

        public static Collection<CIM_PowerManagementService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PowerManagementService>(CimBase.Enumerate<CIM_PowerManagementService>(client, cimKeys));
        }

        public static Collection<CIM_PowerManagementService> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PowerManagementService>(CimBase.Enumerate<CIM_PowerManagementService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PowerManagementService>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PowerManagementService instances.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
