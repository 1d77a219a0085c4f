using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_PrivilegeManagementCapabilities, the methods a privilege management service
    /// supports.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PrivilegeManagementCapabilities")]
    [XmlRootAttribute("CIM_PrivilegeManagementCapabilities", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_PrivilegeManagementCapabilities", IsNullable = false)]
    public class CIM_PrivilegeManagementCapabilities : CIM_EnabledLogicalElementCapabilities
    {
        public CIM_PrivilegeManagementCapabilities()
        {
        }

        public CIM_PrivilegeManagementCapabilities(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_PrivilegeManagementCapabilities(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveSupportedMethods()
        {
            RemoveField("SupportedMethods");
        }

        public virtual bool SupportedMethodsExist
        {
            get
            {
                return ContainsField("SupportedMethods");
            }
        }

        [CimField(false, false)]
        public virtual ushort[] SupportedMethods
        {
            get
            {
                return CimTypesUtils.StringArrayToArray<ushort>(this["SupportedMethods"]);
            }
            set
            {
                SetOrAddField("SupportedMethods", CimTypesUtils.ArrayToStringArray(value));
            }
        }

        public static Collection<CIM_PrivilegeManagementCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_PrivilegeManagementCapabilities>(CimBase.Enumerate<CIM_PrivilegeManagementCapabilities>(client, cimKeys));
        }

        public static Collection<CIM_PrivilegeManagementCapabilities> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_PrivilegeManagementCapabilities>(CimBase.Enumerate<CIM_PrivilegeManagementCapabilities>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_PrivilegeManagementCapabilities>(client);
        }


        /// <summary>
        /// Keys that pick CIM_PrivilegeManagementCapabilities instances.
        /// </summary>
        public new class CimKeys : CIM_EnabledLogicalElementCapabilities.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
