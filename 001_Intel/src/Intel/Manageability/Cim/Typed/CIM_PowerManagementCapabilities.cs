using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PowerManagementCapabilities, the power states a power management service can
    /// set.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PowerManagementCapabilities")]
    [XmlRootAttribute("CIM_PowerManagementCapabilities", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PowerManagementCapabilities", IsNullable = false)]
    public class CIM_PowerManagementCapabilities : CIM_Capabilities
    {
        public CIM_PowerManagementCapabilities()
        {
        }

        public CIM_PowerManagementCapabilities(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PowerManagementCapabilities(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemovePowerStatesSupported()
        {
            RemoveField("PowerStatesSupported");
        }

        public virtual bool PowerStatesSupportedExist
        {
            get
            {
                return ContainsField("PowerStatesSupported");
            }
        }

        [CimField(false, false)]
        public virtual ushort[] PowerStatesSupported
        {
            get
            {
                return CimTypesUtils.StringArrayToArray<ushort>(this["PowerStatesSupported"]);
            }
            set
            {
                SetOrAddField("PowerStatesSupported", CimTypesUtils.ArrayToStringArray(value));
            }
        }

        public static Collection<CIM_PowerManagementCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PowerManagementCapabilities>(CimBase.Enumerate<CIM_PowerManagementCapabilities>(client, cimKeys));
        }

        public static Collection<CIM_PowerManagementCapabilities> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PowerManagementCapabilities>(CimBase.Enumerate<CIM_PowerManagementCapabilities>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PowerManagementCapabilities>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PowerManagementCapabilities instances.
        /// </summary>
        public new class CimKeys : CIM_Capabilities.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
