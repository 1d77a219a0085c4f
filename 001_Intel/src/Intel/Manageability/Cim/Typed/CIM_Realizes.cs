using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Realizes, the association of a logical device with the physical element that
    /// realizes it.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Realizes")]
    [XmlRootAttribute("CIM_Realizes", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Realizes", IsNullable = false)]
    public class CIM_Realizes : CIM_Dependency
    {
        public CIM_Realizes()
        {
        }

        public CIM_Realizes(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Realizes(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_Realizes> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Realizes>(CimBase.Enumerate<CIM_Realizes>(client, cimKeys));
        }

        public static Collection<CIM_Realizes> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Realizes>(CimBase.Enumerate<CIM_Realizes>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Realizes>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Realizes instances.
        /// </summary>
        public new class CimKeys : CIM_Dependency.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
