/*
 * Typed wrapper for the AMT_EnvironmentDetectionInterfacePolicy class. It extends
 * AMT_InterfacePolicy with one optional boolean field, Enabled, kept as lowercase text in the CIM
 * field store. Enumerate and Delete forward to CimBase with this type, and CimKeys adds no keys to
 * the inherited ones.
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
[System.Xml.Serialization.XmlType(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionInterfacePolicy")]
[System.Xml.Serialization.XmlRoot(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionInterfacePolicy", IsNullable=false)]
public class AMT_EnvironmentDetectionInterfacePolicy : AMT_InterfacePolicy
{
    public AMT_EnvironmentDetectionInterfacePolicy() : base(){}
    /// <summary>
    /// Builds the object from XML with no client attached; its fields come only from Deserialize.
    /// </summary>
    public AMT_EnvironmentDetectionInterfacePolicy(string xml) : base((IWSManClient)null)
    {
        this.Deserialize(xml);
        return;
    }
    public AMT_EnvironmentDetectionInterfacePolicy(IWSManClient client) : base(client)
    {
    }

    public virtual void RemoveEnabled()
    {
        this.RemoveField("Enabled");
    }

    public virtual bool EnabledExist
    {
        get { return this.ContainsField("Enabled"); }
    }

    [CimField(false, false)]
    public virtual bool Enabled
    {
        get
        {
            // bool.Parse ignores case, so a stored "true", "True" or "TRUE" all read as true, and
            // any other text throws FormatException. Check EnabledExist first if the field may be
            // absent.
            bool _Temp = bool.Parse(this["Enabled"][0]);
            return (_Temp);
        }
        set
        {
            // bool.ToString yields "True" or "False"; lowering it with the invariant culture
            // stores "true" or "false".
            this.SetOrAddField("Enabled", value.ToString().ToLower(CultureInfo.InvariantCulture));
        }
    }

    public static new Collection<AMT_EnvironmentDetectionInterfacePolicy> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
    {
        return new Collection<AMT_EnvironmentDetectionInterfacePolicy>(CimBase.Enumerate<AMT_EnvironmentDetectionInterfacePolicy>(client, cimKeys));
    }
    public static new Collection<AMT_EnvironmentDetectionInterfacePolicy> Enumerate(IWSManClient client)
    {
        return new Collection<AMT_EnvironmentDetectionInterfacePolicy>(CimBase.Enumerate<AMT_EnvironmentDetectionInterfacePolicy>(client));
    }
    public static new void Delete(IWSManClient client)
    {
        CimBase.Delete<AMT_EnvironmentDetectionInterfacePolicy>(client);
        return;
    }
    public new class CimKeys : AMT_InterfacePolicy.CimKeys
    {
        public CimKeys() : base()
        {
        }
    }
}
}
