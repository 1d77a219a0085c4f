using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_ComputerSystemPackage, the association of a computer system with its physical
    /// package, and the platform GUID.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystemPackage")]
    [XmlRootAttribute("CIM_ComputerSystemPackage", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystemPackage", IsNullable = false)]
    public class CIM_ComputerSystemPackage : CIM_Dependency
    {
        public CIM_ComputerSystemPackage()
        {
        }

        public CIM_ComputerSystemPackage(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_ComputerSystemPackage(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemovePlatformGUID()
        {
            RemoveField("PlatformGUID");
        }

        public virtual bool PlatformGUIDExist
        {
            get
            {
                return ContainsField("PlatformGUID");
            }
        }

        [CimField(false, false)]
        public virtual string PlatformGUID
        {
            get
            {
                return GetField("PlatformGUID")[0];
            }
            set
            {
                SetOrAddField("PlatformGUID", value);
            }
        }

        public static Collection<CIM_ComputerSystemPackage> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_ComputerSystemPackage>(CimBase.Enumerate<CIM_ComputerSystemPackage>(client, cimKeys));
        }

        public static Collection<CIM_ComputerSystemPackage> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_ComputerSystemPackage>(CimBase.Enumerate<CIM_ComputerSystemPackage>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_ComputerSystemPackage>(client);
        }


        /// <summary>
        /// Keys that pick CIM_ComputerSystemPackage instances.
        /// </summary>
        public new class CimKeys : CIM_Dependency.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
