/*
 * Typed wrapper for the AMT_CryptographicCapabilities class. It exposes one optional unsigned
 * 32-bit field, HardwareAcceleration, which is stored as text in the CIM field store and converted
 * on each read or write. Enumerate and Delete forward to CimBase with this type as the type
 * argument. The nested CimKeys adds no keys beyond the inherited capabilities keys.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
[Serializable]
[System.Xml.Serialization.XmlType(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_CryptographicCapabilities")]
[System.Xml.Serialization.XmlRoot(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_CryptographicCapabilities", IsNullable=false)]
public class AMT_CryptographicCapabilities : CIM_Capabilities
{
    public AMT_CryptographicCapabilities() : base(){}
    public AMT_CryptographicCapabilities(string xml) : base((IWSManClient)null)
    {
        this.Deserialize(xml);
        return;
    }
    public AMT_CryptographicCapabilities(IWSManClient client) : base(client)
    {
    }

    public virtual void RemoveHardwareAcceleration()
    {
        this.RemoveField("HardwareAcceleration");
    }

    public virtual bool HardwareAccelerationExist
    {
        get { return this.ContainsField("HardwareAcceleration"); }
    }

    [CimField(false, false)]
    public virtual UInt32 HardwareAcceleration
    {
        get
        {
            // Parses the first stored value with the invariant culture. Text such as "1,000"
            // throws FormatException and a negative number throws OverflowException, so check
            // HardwareAccelerationExist first when the field may be absent.
            UInt32 _Temp = UInt32.Parse(this["HardwareAcceleration"][0], CultureInfo.InvariantCulture);
            return _Temp;
        }
        set
        {
            // Writes invariant-culture digits, so 4294967295 becomes "4294967295" and round-trips
            // through the getter on any machine locale.
            this.SetOrAddField("HardwareAcceleration", value.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static new Collection<AMT_CryptographicCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
    {
        return new Collection<AMT_CryptographicCapabilities>(CimBase.Enumerate<AMT_CryptographicCapabilities>(client, cimKeys));
    }
    public static new Collection<AMT_CryptographicCapabilities> Enumerate(IWSManClient client)
    {
        return new Collection<AMT_CryptographicCapabilities>(CimBase.Enumerate<AMT_CryptographicCapabilities>(client));
    }
    public static new void Delete(IWSManClient client)
    {
        CimBase.Delete<AMT_CryptographicCapabilities>(client);
        return;
    }
    public new class CimKeys : CIM_Capabilities.CimKeys
    {
        public CimKeys() : base()
        {
        }
    }
}
}
