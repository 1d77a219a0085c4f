using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_BootService, the service that chooses the boot configuration used on the next
    /// boot.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootService")]
    [XmlRootAttribute("CIM_BootService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootService", IsNullable = false)]
    public class CIM_BootService : CIM_Service
    {
        public CIM_BootService()
        {
        }

        public CIM_BootService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_BootService(IWSManClient client)
            : base(client)
        {
        }

        public virtual uint SetBootConfigRole(CimReference inBootConfigSetting, ushort? inRole, out CimReference outJob)
        {
            SetBootConfigRole_INPUT input = new SetBootConfigRole_INPUT(XmlNamespace);
            if (inBootConfigSetting != null)
            {
                input.BootConfigSetting = inBootConfigSetting;
            }
            if (inRole.HasValue)
            {
                input.Role = inRole.Value;
            }
            SetBootConfigRole_OUTPUT output;
            uint returnValue = Invoke("SetBootConfigRole", input, out output);
            outJob = output.ContainsField("Job") ? output.Job : default(CimReference);
            return returnValue;
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootService", IsNullable = false)]
        private class SetBootConfigRole_INPUT : CimParams
        {
            public SetBootConfigRole_INPUT(string ns)
                : base(ns)
            {
            }

            [CimField(false, true)]
            public virtual CimReference BootConfigSetting
            {
                set
                {
                    SetOrAddField("BootConfigSetting", value.Serialize(false));
                }
            }

            [CimField(false, true)]
            public virtual ushort Role
            {
                set
                {
                    SetOrAddField("Role", value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_BootService", IsNullable = false)]
        private class SetBootConfigRole_OUTPUT : CimParams
        {
            public SetBootConfigRole_OUTPUT()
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

        public static Collection<CIM_BootService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_BootService>(CimBase.Enumerate<CIM_BootService>(client, cimKeys));
        }

        public static Collection<CIM_BootService> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_BootService>(CimBase.Enumerate<CIM_BootService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_BootService>(client);
        }


        /// <summary>
        /// Keys that pick CIM_BootService instances.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
