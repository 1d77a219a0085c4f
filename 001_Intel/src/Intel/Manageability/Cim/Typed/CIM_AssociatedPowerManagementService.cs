using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_AssociatedPowerManagementService, the association of the power management
    /// service with the system it manages, and the system's power state.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_AssociatedPowerManagementService")]
    [XmlRootAttribute("CIM_AssociatedPowerManagementService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_AssociatedPowerManagementService", IsNullable = false)]
    public class CIM_AssociatedPowerManagementService : CimBase
    {
        public CIM_AssociatedPowerManagementService()
        {
        }

        public CIM_AssociatedPowerManagementService(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_AssociatedPowerManagementService(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemovePowerState()
        {
            RemoveField("PowerState");
        }

        public virtual bool PowerStateExist
        {
            get
            {
                return ContainsField("PowerState");
            }
        }

        [CimField(false, false)]
        public virtual ushort PowerState
        {
            get
            {
                return ushort.Parse(this["PowerState"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("PowerState", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        [CimField(true, true)]
        public virtual CimReference ServiceProvided
        {
            get
            {
                return new CimReference("ServiceProvided", XmlNamespace, GetField("ServiceProvided")[0]);
            }
            set
            {
                SetOrAddField("ServiceProvided", value.Serialize(false));
            }
        }

        [CimField(true, true)]
        public virtual CimReference UserOfService
        {
            get
            {
                return new CimReference("UserOfService", XmlNamespace, GetField("UserOfService")[0]);
            }
            set
            {
                SetOrAddField("UserOfService", value.Serialize(false));
            }
        }

        public static Collection<CIM_AssociatedPowerManagementService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_AssociatedPowerManagementService>(CimBase.Enumerate<CIM_AssociatedPowerManagementService>(client, cimKeys));
        }

        public static Collection<CIM_AssociatedPowerManagementService> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_AssociatedPowerManagementService>(CimBase.Enumerate<CIM_AssociatedPowerManagementService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_AssociatedPowerManagementService>(client);
        }


        /// <summary>
        /// Keys that pick CIM_AssociatedPowerManagementService instances.
        /// </summary>
        public class CimKeys : CimBase.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual CimReference ServiceProvided
            {
                get
                {
                    return CimReference.Deserialize(GetKey("ServiceProvided"));
                }
                set
                {
                    SetOrAddKey("ServiceProvided", value.Serialize(true));
                }
            }

            public virtual CimReference UserOfService
            {
                get
                {
                    return CimReference.Deserialize(GetKey("UserOfService"));
                }
                set
                {
                    SetOrAddKey("UserOfService", value.Serialize(true));
                }
            }
        }
    }
}
