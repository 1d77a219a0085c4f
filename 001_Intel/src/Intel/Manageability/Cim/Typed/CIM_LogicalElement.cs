using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_LogicalElement, the base of the logical (software, service and device)
    /// elements.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LogicalElement")]
    [XmlRootAttribute("CIM_LogicalElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LogicalElement", IsNullable = false)]
    public class CIM_LogicalElement : CIM_ManagedSystemElement
    {
        public CIM_LogicalElement()
        {
        }

        public CIM_LogicalElement(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_LogicalElement(IWSManClient client)
            : base(client)
        {
        }

        public static Collection<CIM_LogicalElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_LogicalElement>(CimBase.Enumerate<CIM_LogicalElement>(client, cimKeys));
        }

        public static Collection<CIM_LogicalElement> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_LogicalElement>(CimBase.Enumerate<CIM_LogicalElement>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_LogicalElement>(client);
        }


        /// <summary>
        /// Keys that pick CIM_LogicalElement instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedSystemElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
