using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_EnabledLogicalElement: a logical element that can be enabled and disabled,
    /// with its current state and the RequestStateChange method.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_EnabledLogicalElement")]
    [XmlRootAttribute("CIM_EnabledLogicalElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_EnabledLogicalElement", IsNullable = false)]
    public class CIM_EnabledLogicalElement : CIM_LogicalElement
    {
        public CIM_EnabledLogicalElement()
        {
        }

        public CIM_EnabledLogicalElement(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_EnabledLogicalElement(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveEnabledState()
        {
            RemoveField("EnabledState");
        }

        public virtual bool EnabledStateExist
        {
            get
            {
                return ContainsField("EnabledState");
            }
        }

        [CimField(false, false)]
        public virtual ushort EnabledState
        {
            get
            {
                return ushort.Parse(this["EnabledState"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("EnabledState", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveRequestedState()
        {
            RemoveField("RequestedState");
        }

        public virtual bool RequestedStateExist
        {
            get
            {
                return ContainsField("RequestedState");
            }
        }

        [CimField(false, false)]
        public virtual ushort RequestedState
        {
            get
            {
                return ushort.Parse(this["RequestedState"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("RequestedState", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public virtual uint RequestStateChange(ushort? inRequestedState, CimDateTime inTimeoutPeriod, out CimReference outJob)
        {
            RequestStateChange_INPUT input = new RequestStateChange_INPUT(XmlNamespace);
            if (inRequestedState.HasValue)
            {
                input.RequestedState = inRequestedState.Value;
            }
            if (inTimeoutPeriod != null)
            {
                input.TimeoutPeriod = inTimeoutPeriod;
            }
            RequestStateChange_OUTPUT output;
            uint returnValue = Invoke("RequestStateChange", input, out output);
            outJob = output.ContainsField("Job") ? output.Job : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_EnabledLogicalElement", IsNullable = false)]
        private class RequestStateChange_INPUT : CimParams
        {
            public RequestStateChange_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual ushort RequestedState
            {
                set
                {
                    SetOrAddField("RequestedState", value.ToString(CultureInfo.InvariantCulture));
                }
            }

            [CimField(false, true)]
            public virtual CimDateTime TimeoutPeriod
            {
                set
                {
                    SetOrAddField("TimeoutPeriod", value.ToString());
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_EnabledLogicalElement", IsNullable = false)]
        private class RequestStateChange_OUTPUT : CimParams
        {
            public RequestStateChange_OUTPUT()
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

        public static Collection<CIM_EnabledLogicalElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_EnabledLogicalElement>(CimBase.Enumerate<CIM_EnabledLogicalElement>(client, cimKeys));
        }

        public static Collection<CIM_EnabledLogicalElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_EnabledLogicalElement>(CimBase.Enumerate<CIM_EnabledLogicalElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_EnabledLogicalElement>(client);
        }


        /// <summary>
        /// Keys that pick CIM_EnabledLogicalElement instances.
        /// </summary>
        public new class CimKeys : CIM_LogicalElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
