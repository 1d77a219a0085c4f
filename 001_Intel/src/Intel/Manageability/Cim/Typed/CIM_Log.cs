using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of CIM_Log, a log of records, with the policy that applies when it is full.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Log")]
    [XmlRootAttribute("CIM_Log", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Log", IsNullable = false)]
    public class CIM_Log : CIM_EnabledLogicalElement
    {
        public CIM_Log()
        {
        }

        public CIM_Log(string xml)
            : base(null as IWSManClient)
        {
            Deserialize(xml);
        }

        public CIM_Log(IWSManClient client)
            : base(client)
        {
        }

        public virtual void RemoveOverwritePolicy()
        {
            RemoveField("OverwritePolicy");
        }

        public virtual bool OverwritePolicyExist
        {
            get
            {
                return ContainsField("OverwritePolicy");
            }
        }

        [CimField(false, false)]
        public virtual ushort OverwritePolicy
        {
            get
            {
                return ushort.Parse(this["OverwritePolicy"][0], CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("OverwritePolicy", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static Collection<CIM_Log> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<CIM_Log>(CimBase.Enumerate<CIM_Log>(client, cimKeys));
        }

        public static Collection<CIM_Log> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Log>(CimBase.Enumerate<CIM_Log>(client));
        }

        public static void Delete(IWSManClient client)
        {
            CimBase.Delete<CIM_Log>(client);
        }


        /// <summary>
        /// Keys that pick CIM_Log instances.
        /// </summary>
        public new class CimKeys : CIM_EnabledLogicalElement.CimKeys
        {
            public CimKeys()
            {
            }
        }
    }
}
