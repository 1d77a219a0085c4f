/*
 * Typed wrapper for the AMT_EACCredentialContext association, whose two properties are references
 * to other CIM objects rather than plain values. Each reference is stored as serialized text in
 * the field store. On read it is rebuilt into a CimReference tagged with the property name and
 * this object's XML namespace. The nested CimKeys exposes the same two references as selector
 * keys, so a caller can fill a CimKeys and pass it to Enumerate.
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
[System.Xml.Serialization.XmlType(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EACCredentialContext")]
[System.Xml.Serialization.XmlRoot(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EACCredentialContext", IsNullable=false)]
public class AMT_EACCredentialContext : CIM_CredentialContext
{
    public AMT_EACCredentialContext() : base(){}
    public AMT_EACCredentialContext(string xml) : base((IWSManClient)null)
    {
        this.Deserialize(xml);
        return;
    }
    public AMT_EACCredentialContext(IWSManClient client) : base(client)
    {
    }

    /// <summary>
    /// Both references carry CimField(true, false), unlike the plain fields in the other classes,
    /// and they are the same two names the nested CimKeys uses as keys.
    /// </summary>
    [CimField(true, false)]
    public override CimReference ElementInContext
    {
        get
        {
            string _Temp = this.GetField("ElementInContext")[0];
            return new CimReference("ElementInContext", this.XmlNamespace, _Temp);
        }
        set
        {
            // Field values use Serialize(false), while the matching key setters use
            // Serialize(true). The read paths also differ: the CimReference constructor here,
            // CimReference.Deserialize for keys. A change to either flag should be matched in its
            // read path.
            this.SetOrAddField("ElementInContext", value.Serialize(false));
        }
    }

    [CimField(true, false)]
    public override CimReference ElementProvidingContext
    {
        get
        {
            string _Temp = this.GetField("ElementProvidingContext")[0];
            return new CimReference("ElementProvidingContext", this.XmlNamespace, _Temp);
        }
        set
        {
            this.SetOrAddField("ElementProvidingContext", value.Serialize(false));
        }
    }

    public static new Collection<AMT_EACCredentialContext> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
    {
        return new Collection<AMT_EACCredentialContext>(CimBase.Enumerate<AMT_EACCredentialContext>(client, cimKeys));
    }
    public static new Collection<AMT_EACCredentialContext> Enumerate(IWSManClient client)
    {
        return new Collection<AMT_EACCredentialContext>(CimBase.Enumerate<AMT_EACCredentialContext>(client));
    }
    public static new void Delete(IWSManClient client)
    {
        CimBase.Delete<AMT_EACCredentialContext>(client);
        return;
    }
    public new class CimKeys : CIM_CredentialContext.CimKeys
    {
        public virtual new CimReference ElementInContext
        {
            get
            {
                // Parses the stored key text with CimReference.Deserialize, unlike the field
                // getter, which wraps the raw text in a new CimReference.
                CimReference _Temp = CimReference.Deserialize(this.GetKey("ElementInContext"));
                return _Temp;
            }
            set
            {
                this.SetOrAddKey("ElementInContext", value.Serialize(true));
            }
        }
        public virtual new CimReference ElementProvidingContext
        {
            get
            {
                CimReference _Temp = CimReference.Deserialize(this.GetKey("ElementProvidingContext"));
                return _Temp;
            }
            set
            {
                this.SetOrAddKey("ElementProvidingContext", value.Serialize(true));
            }
        }
        public CimKeys() : base()
        {
        }
    }
}
}
