/*
 * Typed wrapper for the AMT_CRL setting-data class. Each property reads or writes one named field
 * of the underlying CIM field store: the serial numbers as a string array and the URL as a single
 * string. An instance is created empty, from a WS-Management client, or from an XML document. The
 * static Enumerate and Delete calls forward to the generic CimBase helpers with this type as the
 * type argument.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using Intel.Manageability;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
[Serializable]
[System.Xml.Serialization.XmlType(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_CRL")]
[System.Xml.Serialization.XmlRoot(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_CRL", IsNullable=false)]
public class AMT_CRL : CIM_SettingData
{
    public AMT_CRL() : base(){}
    /// <summary>
    /// Passes a null client to the base, so an object built from XML carries only the deserialized
    /// field values.
    /// </summary>
    public AMT_CRL(string xml) : base((IWSManClient)null)
    {
        this.Deserialize(xml);
        return;
    }
    public AMT_CRL(IWSManClient client) : base(client)
    {
    }

    public virtual void RemoveSerialNumbers()
    {
        this.RemoveField("SerialNumbers");
    }

    /// <summary>
    /// Lets callers test for the field before reading SerialNumbers, whose getter indexes straight
    /// into the stored values.
    /// </summary>
    public virtual bool SerialNumbersExist
    {
        get { return this.ContainsField("SerialNumbers"); }
    }

    [CimField(false, false)]
    public virtual string[] SerialNumbers
    {
        get
        {
            // CimTypesUtils converts the stored string array back into a typed array; the setter
            // runs the reverse conversion before storing.
            return CimTypesUtils.StringArrayToArray<string>(this["SerialNumbers"]);
        }
        set
        {
            string[] _Temp = CimTypesUtils.ArrayToStringArray<string>(value);
            this.SetOrAddField("SerialNumbers", _Temp);
        }
    }

    public virtual void RemoveUrl()
    {
        this.RemoveField("Url");
    }

    public virtual bool UrlExist
    {
        get { return this.ContainsField("Url"); }
    }

    [CimField(false, false)]
    public virtual string Url
    {
        get
        {
            // Returns only the first stored value; any further values kept under Url are ignored.
            string _Temp = this.GetField("Url")[0];
            return _Temp;
        }
        set
        {
            this.SetOrAddField("Url", value);
        }
    }

    public static new Collection<AMT_CRL> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
    {
        return new Collection<AMT_CRL>(CimBase.Enumerate<AMT_CRL>(client, cimKeys));
    }
    public static new Collection<AMT_CRL> Enumerate(IWSManClient client)
    {
        return new Collection<AMT_CRL>(CimBase.Enumerate<AMT_CRL>(client));
    }
    public static new void Delete(IWSManClient client)
    {
        CimBase.Delete<AMT_CRL>(client);
        return;
    }
    public new class CimKeys : CIM_SettingData.CimKeys
    {
        public CimKeys() : base()
        {
        }
    }
}
}
