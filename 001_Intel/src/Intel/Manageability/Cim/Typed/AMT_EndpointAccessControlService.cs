/*
 * Typed wrapper for the AMT_EndpointAccessControlService, whose public methods each invoke one
 * remote method by name. Every call follows the same path: build a private _INPUT object in this
 * object's XML namespace, and set only the arguments the caller supplied. Then pass it to Invoke
 * with an _OUTPUT variable, and copy fields out of the filled output only when the returned code
 * is 0. The private parameter classes are write-only on the input side and read-only on the output
 * side, each converting between typed values and the text kept in the CIM field store.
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
[System.Xml.Serialization.XmlType(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService")]
[System.Xml.Serialization.XmlRoot(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
public class AMT_EndpointAccessControlService : CIM_Service
{
    public AMT_EndpointAccessControlService() : base(){}
    public AMT_EndpointAccessControlService(string xml) : base((IWSManClient)null)
    {
        this.Deserialize(xml);
        return;
    }
    public AMT_EndpointAccessControlService(IWSManClient client) : base(client)
    {
    }

    /// <summary>
    /// Returns the code from Invoke unchanged. Both out arrays stay null unless the code is 0 and
    /// the response holds that field, so a caller must check both the code and null. Passing null
    /// for inPostureType leaves PostureType out of the request rather than sending 0.
    /// </summary>
    public virtual uint GetPosture(ushort? inPostureType, out byte[] outSignedPosture, out byte[] outPostureChangeHash)
    {
        GetPosture_INPUT _GetPosture_INPUT = new GetPosture_INPUT(XmlNamespace);
        if (inPostureType.HasValue) _GetPosture_INPUT.PostureType = inPostureType.Value;

        // Only a placeholder: Invoke assigns the output object through its out parameter,
        // replacing this instance.
        GetPosture_OUTPUT _GetPosture_OUTPUT = new GetPosture_OUTPUT();
        uint _Index = this.Invoke("GetPosture", _GetPosture_INPUT, out _GetPosture_OUTPUT);
        outSignedPosture = null;
        // Each output is guarded separately by the code and by ContainsField, so a successful
        // response missing one field still yields the other.
        if (_Index==0)
        {
            // The property getter base64-decodes the text, so a malformed value throws
            // FormatException here rather than producing null.
            if (_GetPosture_OUTPUT.ContainsField("SignedPosture")) outSignedPosture = _GetPosture_OUTPUT.SignedPosture;
        }

        outPostureChangeHash = null;
        if (_Index==0)
        {
            if (_GetPosture_OUTPUT.ContainsField("PostureChangeHash")) outPostureChangeHash = _GetPosture_OUTPUT.PostureChangeHash;
        }
        return _Index;
    }
    /// <summary>
    /// Same pattern as GetPosture with a single output: outPostureChangeHash is null on any nonzero
    /// code or when the response omits the field.
    /// </summary>
    public virtual uint GetPostureHash(ushort? inPostureType, out byte[] outPostureChangeHash)
    {
        GetPostureHash_INPUT _GetPostureHash_INPUT = new GetPostureHash_INPUT(XmlNamespace);
        if (inPostureType.HasValue) _GetPostureHash_INPUT.PostureType = inPostureType.Value;

        GetPostureHash_OUTPUT _GetPostureHash_OUTPUT = new GetPostureHash_OUTPUT();
        uint _Index = this.Invoke("GetPostureHash", _GetPostureHash_INPUT, out _GetPostureHash_OUTPUT);
        outPostureChangeHash = null;
        if (_Index==0)
        {
            if (_GetPostureHash_OUTPUT.ContainsField("PostureChangeHash")) outPostureChangeHash = _GetPostureHash_OUTPUT.PostureChangeHash;
        }
        return _Index;
    }
    /// <summary>
    /// Only the code is returned; the output type declares no fields, so nothing is read from the
    /// response. A null inUpdateType sends no UpdateType field.
    /// </summary>
    public virtual uint UpdatePostureState(ushort? inUpdateType)
    {
        UpdatePostureState_INPUT _UpdatePostureState_INPUT = new UpdatePostureState_INPUT(XmlNamespace);
        if (inUpdateType.HasValue) _UpdatePostureState_INPUT.UpdateType = inUpdateType.Value;

        UpdatePostureState_OUTPUT _UpdatePostureState_OUTPUT = new UpdatePostureState_OUTPUT();
        uint _Index = this.Invoke("UpdatePostureState", _UpdatePostureState_INPUT, out _UpdatePostureState_OUTPUT);
        return _Index;
    }
    /// <summary>
    /// Takes no arguments, so the input object is sent empty. Both outputs default to 0, and a 0
    /// out value alone cannot tell an absent field from a returned zero; check the returned code
    /// too.
    /// </summary>
    public virtual uint GetEacOptions(out UInt32 outEacVendors, out UInt32 outPostureHashAlgorithm)
    {
        GetEacOptions_INPUT _GetEacOptions_INPUT = new GetEacOptions_INPUT(XmlNamespace);
        GetEacOptions_OUTPUT _GetEacOptions_OUTPUT = new GetEacOptions_OUTPUT();
        uint _Index = this.Invoke("GetEacOptions", _GetEacOptions_INPUT, out _GetEacOptions_OUTPUT);
        outEacVendors = 0;
        if (_Index==0)
        {
            // The getter parses the text as UInt32 with the invariant culture, so a non-numeric
            // value throws FormatException.
            if (_GetEacOptions_OUTPUT.ContainsField("EacVendors")) outEacVendors = _GetEacOptions_OUTPUT.EacVendors;
        }

        outPostureHashAlgorithm = 0;
        if (_Index==0)
        {
            if (_GetEacOptions_OUTPUT.ContainsField("PostureHashAlgorithm")) outPostureHashAlgorithm = _GetEacOptions_OUTPUT.PostureHashAlgorithm;
        }
        return _Index;
    }
    /// <summary>
    /// Each argument left null is omitted. For example, SetEacOptions(null, 2) sets only
    /// PostureHashAlgorithm to "2". No output fields are read.
    /// </summary>
    public virtual uint SetEacOptions(UInt32? inEacVendors, UInt32? inPostureHashAlgorithm)
    {
        SetEacOptions_INPUT _SetEacOptions_INPUT = new SetEacOptions_INPUT(XmlNamespace);
        if (inEacVendors.HasValue) _SetEacOptions_INPUT.EacVendors = inEacVendors.Value;
        if (inPostureHashAlgorithm.HasValue) _SetEacOptions_INPUT.PostureHashAlgorithm = inPostureHashAlgorithm.Value;

        SetEacOptions_OUTPUT _SetEacOptions_OUTPUT = new SetEacOptions_OUTPUT();
        uint _Index = this.Invoke("SetEacOptions", _SetEacOptions_INPUT, out _SetEacOptions_OUTPUT);
        return _Index;
    }
    /// <summary>
    /// Passes cimKeys through to CimBase.Enumerate and wraps the result in a new Collection. These
    /// static methods hide the base-class versions through new.
    /// </summary>
    public static new Collection<AMT_EndpointAccessControlService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
    {
        return new Collection<AMT_EndpointAccessControlService>(CimBase.Enumerate<AMT_EndpointAccessControlService>(client, cimKeys));
    }
    public static new Collection<AMT_EndpointAccessControlService> Enumerate(IWSManClient client)
    {
        return new Collection<AMT_EndpointAccessControlService>(CimBase.Enumerate<AMT_EndpointAccessControlService>(client));
    }
    public static new void Delete(IWSManClient client)
    {
        CimBase.Delete<AMT_EndpointAccessControlService>(client);
        return;
    }
    /// <summary>
    /// Input holder for GetPosture; it exposes setters only and is filled and handed to Invoke.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class GetPosture_INPUT : CimParams
    {
        public GetPosture_INPUT(string ns) : base(ns){}

        [CimField(false, true)]
        public virtual UInt16 PostureType
        {
            set
            {
                // Stores the number as invariant-culture text, so posture type 2 becomes "2".
                this.SetOrAddField("PostureType", value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class GetPosture_OUTPUT : CimParams
    {
        /// <summary>
        /// Built with an empty namespace, unlike the input types, which take this object's
        /// XmlNamespace.
        /// </summary>
        public GetPosture_OUTPUT() : base(""){}

        [CimField(false, false)]
        public virtual byte[] SignedPosture
        {
            get
            {
                // Takes the first value and decodes it from base64. GetPosture reads this only
                // after ContainsField confirms the field exists.
                string _Temp = this.GetField("SignedPosture")[0];
                return Convert.FromBase64String(_Temp);
            }
        }

        [CimField(false, false)]
        public virtual byte[] PostureChangeHash
        {
            get
            {
                string _Temp = this.GetField("PostureChangeHash")[0];
                return Convert.FromBase64String(_Temp);
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class GetPostureHash_INPUT : CimParams
    {
        public GetPostureHash_INPUT(string ns) : base(ns){}

        [CimField(false, true)]
        public virtual UInt16 PostureType
        {
            set
            {
                this.SetOrAddField("PostureType", value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class GetPostureHash_OUTPUT : CimParams
    {
        public GetPostureHash_OUTPUT() : base(""){}

        [CimField(false, false)]
        public virtual byte[] PostureChangeHash
        {
            get
            {
                string _Temp = this.GetField("PostureChangeHash")[0];
                return Convert.FromBase64String(_Temp);
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class UpdatePostureState_INPUT : CimParams
    {
        public UpdatePostureState_INPUT(string ns) : base(ns){}

        [CimField(false, true)]
        public virtual UInt16 UpdateType
        {
            set
            {
                this.SetOrAddField("UpdateType", value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
    /// <summary>
    /// Declares no fields; it only gives Invoke an output type for a method whose sole result is
    /// the code.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class UpdatePostureState_OUTPUT : CimParams
    {
        public UpdatePostureState_OUTPUT() : base(""){}
    }
    /// <summary>
    /// Declares no fields, so the GetEacOptions request carries no arguments.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class GetEacOptions_INPUT : CimParams
    {
        public GetEacOptions_INPUT(string ns) : base(ns){}
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class GetEacOptions_OUTPUT : CimParams
    {
        public GetEacOptions_OUTPUT() : base(""){}

        [CimField(false, false)]
        public virtual UInt32 EacVendors
        {
            get
            {
                // Parses the first stored value; text outside 0 to 4294967295 throws
                // OverflowException.
                UInt32 _Temp = UInt32.Parse(this["EacVendors"][0], CultureInfo.InvariantCulture);
                return _Temp;
            }
        }

        [CimField(false, false)]
        public virtual UInt32 PostureHashAlgorithm
        {
            get
            {
                UInt32 _Temp = UInt32.Parse(this["PostureHashAlgorithm"][0], CultureInfo.InvariantCulture);
                return _Temp;
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class SetEacOptions_INPUT : CimParams
    {
        /// <summary>
        /// Both properties are optional in the request: SetEacOptions sets each one only when its
        /// nullable argument has a value.
        /// </summary>
        public SetEacOptions_INPUT(string ns) : base(ns){}

        [CimField(false, true)]
        public virtual UInt32 EacVendors
        {
            set
            {
                // Written as invariant-culture text, so 16 becomes "16", the same form the UInt32
                // parsing on the output side reads.
                this.SetOrAddField("EacVendors", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        [CimField(false, true)]
        public virtual UInt32 PostureHashAlgorithm
        {
            set
            {
                this.SetOrAddField("PostureHashAlgorithm", value.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EndpointAccessControlService", IsNullable=false)]
    private class SetEacOptions_OUTPUT : CimParams
    {
        public SetEacOptions_OUTPUT() : base(""){}
    }
    /// <summary>
    /// Adds no keys. Declaring it with new under this type lets callers write
    /// AMT_EndpointAccessControlService.CimKeys.
    /// </summary>
    public new class CimKeys : CIM_Service.CimKeys
    {
        public CimKeys() : base()
        {
        }
    }
}
}
