/*
 * Typed wrapper for the AMT_EnvironmentDetectionSettingData class, combining stored fields with
 * two remote methods. DetectionAlgorithm has no Exist or Remove helper, unlike the two
 * string-array fields. SetSystemDefensePolicy and EnableVpnRouting each build a private input
 * object in this object's XML namespace and set the argument only if supplied. Each then calls
 * Invoke with the method name and returns its code without reading any output fields.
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
[System.Xml.Serialization.XmlType(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionSettingData")]
[System.Xml.Serialization.XmlRoot(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionSettingData", IsNullable=false)]
public class AMT_EnvironmentDetectionSettingData : CIM_SettingData
{
    public AMT_EnvironmentDetectionSettingData() : base(){}
    /// <summary>
    /// Passes a null client to the base before filling the fields from the XML.
    /// </summary>
    public AMT_EnvironmentDetectionSettingData(string xml) : base((IWSManClient)null)
    {
        this.Deserialize(xml);
        return;
    }
    public AMT_EnvironmentDetectionSettingData(IWSManClient client) : base(client)
    {
    }

    /// <summary>
    /// Parsed with the invariant culture; text above 65535 or below 0, such as "70000", throws
    /// OverflowException.
    /// </summary>
    [CimField(false, true)]
    public virtual ushort DetectionAlgorithm
    {
        get
        {
            ushort _Temp = ushort.Parse(this["DetectionAlgorithm"][0], CultureInfo.InvariantCulture);
            return _Temp;
        }
        set
        {
            this.SetOrAddField("DetectionAlgorithm", value.ToString(CultureInfo.InvariantCulture));
        }
    }

    public virtual void RemoveDetectionIPv6LocalPrefixes()
    {
        this.RemoveField("DetectionIPv6LocalPrefixes");
    }

    public virtual bool DetectionIPv6LocalPrefixesExist
    {
        get { return this.ContainsField("DetectionIPv6LocalPrefixes"); }
    }

    [CimField(false, false)]
    public virtual string[] DetectionIPv6LocalPrefixes
    {
        get
        {
            // CimTypesUtils turns the stored string array into a string[]; the setter converts
            // back before storing the array under one field name.
            return CimTypesUtils.StringArrayToArray<string>(this["DetectionIPv6LocalPrefixes"]);
        }
        set
        {
            string[] _Temp = CimTypesUtils.ArrayToStringArray<string>(value);
            this.SetOrAddField("DetectionIPv6LocalPrefixes", _Temp);
        }
    }

    public virtual void RemoveDetectionStrings()
    {
        this.RemoveField("DetectionStrings");
    }

    public virtual bool DetectionStringsExist
    {
        get { return this.ContainsField("DetectionStrings"); }
    }

    /// <summary>
    /// Same conversion as DetectionIPv6LocalPrefixes, under the DetectionStrings field name.
    /// </summary>
    [CimField(false, false)]
    public virtual string[] DetectionStrings
    {
        get
        {
            return CimTypesUtils.StringArrayToArray<string>(this["DetectionStrings"]);
        }
        set
        {
            string[] _Temp = CimTypesUtils.ArrayToStringArray<string>(value);
            this.SetOrAddField("DetectionStrings", _Temp);
        }
    }

    /// <summary>
    /// A null inPolicy leaves Policy out of the request. Otherwise the input class serializes the
    /// reference with Serialize(false), the same form the typed reference fields use.
    /// </summary>
    public virtual uint SetSystemDefensePolicy(CimReference inPolicy)
    {
        SetSystemDefensePolicy_INPUT _SetSystemDefensePolicy_INPUT = new SetSystemDefensePolicy_INPUT(XmlNamespace);
        if (inPolicy != null) _SetSystemDefensePolicy_INPUT.Policy = inPolicy;

        SetSystemDefensePolicy_OUTPUT _SetSystemDefensePolicy_OUTPUT = new SetSystemDefensePolicy_OUTPUT();
        // Returns Invoke's code unchanged; the output type declares no fields, so nothing else is
        // read.
        uint _Index = this.Invoke("SetSystemDefensePolicy", _SetSystemDefensePolicy_INPUT, out _SetSystemDefensePolicy_OUTPUT);
        return _Index;
    }
    /// <summary>
    /// A null inEnable sends no Enable field; true or false is written as "true" or "false" by the
    /// input class.
    /// </summary>
    public virtual uint EnableVpnRouting(bool? inEnable)
    {
        EnableVpnRouting_INPUT _EnableVpnRouting_INPUT = new EnableVpnRouting_INPUT(XmlNamespace);
        if (inEnable.HasValue) _EnableVpnRouting_INPUT.Enable = inEnable.Value;

        EnableVpnRouting_OUTPUT _EnableVpnRouting_OUTPUT = new EnableVpnRouting_OUTPUT();
        uint _Index = this.Invoke("EnableVpnRouting", _EnableVpnRouting_INPUT, out _EnableVpnRouting_OUTPUT);
        return _Index;
    }
    /// <summary>
    /// Both Enumerate overloads wrap CimBase.Enumerate's result in a new Collection; the keyed one
    /// passes cimKeys through unchanged.
    /// </summary>
    public static new Collection<AMT_EnvironmentDetectionSettingData> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
    {
        return new Collection<AMT_EnvironmentDetectionSettingData>(CimBase.Enumerate<AMT_EnvironmentDetectionSettingData>(client, cimKeys));
    }
    public static new Collection<AMT_EnvironmentDetectionSettingData> Enumerate(IWSManClient client)
    {
        return new Collection<AMT_EnvironmentDetectionSettingData>(CimBase.Enumerate<AMT_EnvironmentDetectionSettingData>(client));
    }
    public static new void Delete(IWSManClient client)
    {
        CimBase.Delete<AMT_EnvironmentDetectionSettingData>(client);
        return;
    }
    /// <summary>
    /// Write-only parameter holder for SetSystemDefensePolicy, created with this object's
    /// XmlNamespace.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionSettingData", IsNullable=false)]
    private class SetSystemDefensePolicy_INPUT : CimParams
    {
        public SetSystemDefensePolicy_INPUT(string ns) : base(ns){}

        [CimField(false, false)]
        public virtual CimReference Policy
        {
            set
            {
                this.SetOrAddField("Policy", value.Serialize(false));
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionSettingData", IsNullable=false)]
    private class SetSystemDefensePolicy_OUTPUT : CimParams
    {
        /// <summary>
        /// Empty output holder; its constructor passes an empty namespace, as the other output
        /// types do.
        /// </summary>
        public SetSystemDefensePolicy_OUTPUT() : base(""){}
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionSettingData", IsNullable=false)]
    private class EnableVpnRouting_INPUT : CimParams
    {
        public EnableVpnRouting_INPUT(string ns) : base(ns){}

        [CimField(false, true)]
        public virtual bool Enable
        {
            set
            {
                // Lowercases bool.ToString, so true is sent as "true", the same boolean text form
                // the Enabled field setter stores.
                this.SetOrAddField("Enable", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EnvironmentDetectionSettingData", IsNullable=false)]
    private class EnableVpnRouting_OUTPUT : CimParams
    {
        public EnableVpnRouting_OUTPUT() : base(""){}
    }
    /// <summary>
    /// Adds no keys of its own; declaring it under this type name lets callers pass
    /// AMT_EnvironmentDetectionSettingData.CimKeys to Enumerate.
    /// </summary>
    public new class CimKeys : CIM_SettingData.CimKeys
    {
        public CimKeys() : base()
        {
        }
    }
}
}
