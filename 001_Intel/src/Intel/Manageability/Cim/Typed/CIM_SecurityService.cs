/*
 * Represents a CIM_Service subtype that adds no fields or methods of its own; every property,
 * along with StartService and StopService, comes from CIM_Service. The Enumerate and Delete
 * statics route to the generic base operations with this type. The nested CimKeys inherits the
 * four key properties of CIM_Service.CimKeys unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SecurityService")]
    [XmlRootAttribute("CIM_SecurityService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_SecurityService", IsNullable = false)]
    public class CIM_SecurityService : CIM_Service
    {
        public CIM_SecurityService()
        {
        }
        /// <summary>
        /// The cast to IWSManClient picks CIM_Service's client constructor, since a bare null would
        /// match both its string and client overloads.
        /// </summary>
        public CIM_SecurityService(string xml)
            : base(null as IWSManClient)
        {
            this.Deserialize(xml);
        }
        public CIM_SecurityService(IWSManClient client)
            : base(client)
        {
        }


        public static Collection<CIM_SecurityService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_SecurityService>(Enumerate<CIM_SecurityService>(client, cimKeys));
        }

        public static Collection<CIM_SecurityService> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_SecurityService>(Enumerate<CIM_SecurityService>(client));
        }

        public static void Delete(IWSManClient client)
        {
            Delete<CIM_SecurityService>(client);
        }

        /// <summary>
        /// Declared new so this nested name hides CIM_Service.CimKeys while still inheriting all of
        /// its keys.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
