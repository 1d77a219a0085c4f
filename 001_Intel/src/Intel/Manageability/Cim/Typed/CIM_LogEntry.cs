using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_LogEntry, one record of a log; InstanceID is its key.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LogEntry")]
    [XmlRootAttribute("CIM_LogEntry", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_LogEntry", IsNullable = false)]
    public class CIM_LogEntry : CIM_ManagedElement
    {
        public CIM_LogEntry()
        {
        }

        public CIM_LogEntry(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_LogEntry(IWSManClient client)
            : base(client)
        {
        }

        [CimField(true, true)]
        public override string InstanceID
        {
            get
            {
                return GetField("InstanceID")[0];
            }
            set
            {
                SetOrAddField("InstanceID", value);
            }
        }

        public static Collection<CIM_LogEntry> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_LogEntry>(CimBase.Enumerate<CIM_LogEntry>(client, cimKeys));
        }

        public static Collection<CIM_LogEntry> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_LogEntry>(CimBase.Enumerate<CIM_LogEntry>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_LogEntry>(client);
        }


        /// <summary>
        /// Keys that pick CIM_LogEntry instances.
        /// </summary>
        public new class CimKeys : CIM_ManagedElement.CimKeys
        {
            public CimKeys()
            {
            }

            public virtual string InstanceID
            {
                get
                {
                    return GetKey("InstanceID");
                }
                set
                {
                    SetOrAddKey("InstanceID", value);
                }
            }
        }
    }
}
