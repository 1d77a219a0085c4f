/*
 * Wraps the remote operations of an authorization service that manages user and admin
 * access-control entries. Each public operation copies only its non-null arguments into a private
 * input object and calls Invoke, which this class does not define, with the operation's name, then
 * returns Invoke's uint result unchanged. Out values start at defaults and are overwritten from
 * the output object only when the result is 0 and the named field is present. The nested input
 * classes turn typed values into strings: invariant-culture numbers, Base64 bytes and lowercase
 * booleans. The output classes parse those strings back when read, and static helpers pass
 * enumeration and deletion to the generic CimBase methods for this type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;


using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    ///<summary>denotes class AMT_AuthorizationService</summary>
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService")]
    [XmlRootAttribute("AMT_AuthorizationService", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
    public class AMT_AuthorizationService : CIM_Service
    {
        #region Constructors

        /// <summary>
        /// Adds nothing to the parameterless base constructor.
        /// </summary>
        public AMT_AuthorizationService()
            : base()
        {
        }

        /// <summary>
        /// The null is cast so the call binds to the base constructor that takes an IWSManClient.
        /// No client is passed, and the instance's fields then come from Deserialize(xml).
        /// </summary>
        public AMT_AuthorizationService(string xml)
            : base((Intel.Manageability.WSManagement.IWSManClient)null)
        {
            Deserialize(xml);
        }

        /// <summary>
        /// Hands client to the base constructor. Nothing else is set here.
        /// </summary>
        public AMT_AuthorizationService(Intel.Manageability.WSManagement.IWSManClient client)
            : base(client)
        {
        }
        #endregion


        #region Operations
        /// <summary>
        /// Sends AddUserAclEntryEx with only the non-null arguments, so a null argument never
        /// reaches SetOrAddField and its field is absent from the input rather than sent empty.
        /// outHandle is 0 unless the result is 0 and the response holds a Handle. For example, a
        /// result of 5 gives outHandle 0 whatever the response contains.
        /// </summary>
        public virtual uint AddUserAclEntryEx(string inDigestUsername, byte[] inDigestPassword, byte[] inKerberosUserSid, uint? inAccessPermission, uint[] inRealms, out uint outHandle)
        {
            // The input is built in this instance's XmlNamespace, while every output object is
            // built with an empty namespace.
            AddUserAclEntryEx_INPUT input = new AddUserAclEntryEx_INPUT(XmlNamespace);

            if (inDigestUsername != null)
                input.DigestUsername = inDigestUsername;
            if (inDigestPassword != null)
                input.DigestPassword = inDigestPassword;
            if (inKerberosUserSid != null)
                input.KerberosUserSid = inKerberosUserSid;
            // The cast unwraps the nullable, and the null test above guarantees it has a value.
            if (inAccessPermission != null)
                input.AccessPermission = (uint)inAccessPermission;
            if (inRealms != null)
                input.Realms = inRealms;

            AddUserAclEntryEx_OUTPUT output = new AddUserAclEntryEx_OUTPUT();
            uint retVal = Invoke<AddUserAclEntryEx_INPUT, AddUserAclEntryEx_OUTPUT>("AddUserAclEntryEx",input, out output);
            // C# requires every out value to be assigned on all paths. This default is what the
            // caller gets when the call fails or the field is missing.
            outHandle = 0;
            if(retVal == 0)
            {
                // Guards the Handle getter, which reads element [0] of the field and parses it.
                // Skipping the read when the field is absent keeps outHandle at 0.
                if (output.ContainsField("Handle"))
                    outHandle = output.Handle;
            }
            return retVal;
        }
        /// <summary>
        /// A null inStartIndex sends no StartIndex field. On result 0, each output is copied only
        /// if its field is present. outHandles stays null, not empty, when Handles is absent.
        /// outHandlesCount comes from the response's HandlesCount field, not from
        /// outHandles.Length, so the two are reported independently.
        /// </summary>
        public virtual uint EnumerateUserAclEntries(uint? inStartIndex, out uint outTotalCount, out uint outHandlesCount, out uint[] outHandles)
        {
            EnumerateUserAclEntries_INPUT input = new EnumerateUserAclEntries_INPUT(XmlNamespace);

            if (inStartIndex != null)
                input.StartIndex = (uint)inStartIndex;

            EnumerateUserAclEntries_OUTPUT output = new EnumerateUserAclEntries_OUTPUT();
            uint retVal = Invoke<EnumerateUserAclEntries_INPUT, EnumerateUserAclEntries_OUTPUT>("EnumerateUserAclEntries",input, out output);
            outTotalCount = 0;
            outHandlesCount = 0;
            outHandles = null;
            if(retVal == 0)
            {
                if (output.ContainsField("TotalCount"))
                    outTotalCount = output.TotalCount;
                if (output.ContainsField("HandlesCount"))
                    outHandlesCount = output.HandlesCount;
                // The Handles getter parses each string of the field in order. For example,
                // ["3","7"] gives {3,7}.
                if (output.ContainsField("Handles"))
                    outHandles = output.Handles;
            }
            return retVal;
        }
        /// <summary>
        /// Reads one entry by handle. All five outputs start at null or 0 and are filled
        /// independently, so a response carrying only DigestUsername leaves the password, SID and
        /// realms null and the permission 0. The byte outputs are Base64-decoded by the output
        /// getters.
        /// </summary>
        public virtual uint GetUserAclEntryEx(uint? inHandle, out string outDigestUsername, out byte[] outDigestPassword, out byte[] outKerberosUserSid, out uint outAccessPermission, out uint[] outRealms)
        {
            GetUserAclEntryEx_INPUT input = new GetUserAclEntryEx_INPUT(XmlNamespace);

            if (inHandle != null)
                input.Handle = (uint)inHandle;

            GetUserAclEntryEx_OUTPUT output = new GetUserAclEntryEx_OUTPUT();
            uint retVal = Invoke<GetUserAclEntryEx_INPUT, GetUserAclEntryEx_OUTPUT>("GetUserAclEntryEx",input, out output);
            outDigestUsername = null;
            outDigestPassword = null;
            outKerberosUserSid = null;
            outAccessPermission = 0;
            outRealms = null;
            if(retVal == 0)
            {
                if (output.ContainsField("DigestUsername"))
                    outDigestUsername = output.DigestUsername;
                if (output.ContainsField("DigestPassword"))
                    outDigestPassword = output.DigestPassword;
                if (output.ContainsField("KerberosUserSid"))
                    outKerberosUserSid = output.KerberosUserSid;
                if (output.ContainsField("AccessPermission"))
                    outAccessPermission = output.AccessPermission;
                if (output.ContainsField("Realms"))
                    outRealms = output.Realms;
            }
            return retVal;
        }
        /// <summary>
        /// Only the result code comes back, because UpdateUserAclEntryEx_OUTPUT has no readable
        /// fields. Any argument left null is not added to the input, so only the supplied fields go
        /// into the request.
        /// </summary>
        public virtual uint UpdateUserAclEntryEx(uint? inHandle, string inDigestUsername, byte[] inDigestPassword, byte[] inKerberosUserSid, uint? inAccessPermission, uint[] inRealms)
        {
            UpdateUserAclEntryEx_INPUT input = new UpdateUserAclEntryEx_INPUT(XmlNamespace);

            if (inHandle != null)
                input.Handle = (uint)inHandle;
            if (inDigestUsername != null)
                input.DigestUsername = inDigestUsername;
            if (inDigestPassword != null)
                input.DigestPassword = inDigestPassword;
            if (inKerberosUserSid != null)
                input.KerberosUserSid = inKerberosUserSid;
            if (inAccessPermission != null)
                input.AccessPermission = (uint)inAccessPermission;
            if (inRealms != null)
                input.Realms = inRealms;

            UpdateUserAclEntryEx_OUTPUT output = new UpdateUserAclEntryEx_OUTPUT();
            uint retVal = Invoke<UpdateUserAclEntryEx_INPUT, UpdateUserAclEntryEx_OUTPUT>("UpdateUserAclEntryEx",input, out output);
            return retVal;
        }
        /// <summary>
        /// A null inHandle sends the request with no Handle field at all.
        /// </summary>
        public virtual uint RemoveUserAclEntry(uint? inHandle)
        {
            RemoveUserAclEntry_INPUT input = new RemoveUserAclEntry_INPUT(XmlNamespace);

            if (inHandle != null)
                input.Handle = (uint)inHandle;

            RemoveUserAclEntry_OUTPUT output = new RemoveUserAclEntry_OUTPUT();
            uint retVal = Invoke<RemoveUserAclEntry_INPUT, RemoveUserAclEntry_OUTPUT>("RemoveUserAclEntry",input, out output);
            return retVal;
        }
        /// <summary>
        /// Unlike the user-entry methods, the name goes into a field called Username, not
        /// DigestUsername. The password is Base64-encoded by the input setter.
        /// </summary>
        public virtual uint SetAdminAclEntryEx(string inUsername, byte[] inDigestPassword)
        {
            SetAdminAclEntryEx_INPUT input = new SetAdminAclEntryEx_INPUT(XmlNamespace);

            if (inUsername != null)
                input.Username = inUsername;
            if (inDigestPassword != null)
                input.DigestPassword = inDigestPassword;

            SetAdminAclEntryEx_OUTPUT output = new SetAdminAclEntryEx_OUTPUT();
            uint retVal = Invoke<SetAdminAclEntryEx_INPUT, SetAdminAclEntryEx_OUTPUT>("SetAdminAclEntryEx",input, out output);
            return retVal;
        }
        /// <summary>
        /// Takes no arguments, so the input object carries only the namespace. outUsername stays
        /// null on a non-zero result or when Username is missing.
        /// </summary>
        public virtual uint GetAdminAclEntry(out string outUsername)
        {
            GetAdminAclEntry_INPUT input = new GetAdminAclEntry_INPUT(XmlNamespace);

            GetAdminAclEntry_OUTPUT output = new GetAdminAclEntry_OUTPUT();
            uint retVal = Invoke<GetAdminAclEntry_INPUT, GetAdminAclEntry_OUTPUT>("GetAdminAclEntry",input, out output);
            outUsername = null;
            if(retVal == 0)
            {
                if (output.ContainsField("Username"))
                    outUsername = output.Username;
            }
            return retVal;
        }
        /// <summary>
        /// outIsDefault is false both when the call fails and when IsDefault is missing. A false
        /// value on its own therefore doesn't show success; the returned code must be checked.
        /// </summary>
        public virtual uint GetAdminAclEntryStatus(out bool outIsDefault)
        {
            GetAdminAclEntryStatus_INPUT input = new GetAdminAclEntryStatus_INPUT(XmlNamespace);

            GetAdminAclEntryStatus_OUTPUT output = new GetAdminAclEntryStatus_OUTPUT();
            uint retVal = Invoke<GetAdminAclEntryStatus_INPUT, GetAdminAclEntryStatus_OUTPUT>("GetAdminAclEntryStatus",input, out output);
            outIsDefault = false;
            if(retVal == 0)
            {
                if (output.ContainsField("IsDefault"))
                    outIsDefault = output.IsDefault;
            }
            return retVal;
        }
        /// <summary>
        /// Same shape as GetAdminAclEntryStatus. Only the operation name passed to Invoke differs,
        /// and the same rule about a false outIsDefault applies.
        /// </summary>
        public virtual uint GetAdminNetAclEntryStatus(out bool outIsDefault)
        {
            GetAdminNetAclEntryStatus_INPUT input = new GetAdminNetAclEntryStatus_INPUT(XmlNamespace);

            GetAdminNetAclEntryStatus_OUTPUT output = new GetAdminNetAclEntryStatus_OUTPUT();
            uint retVal = Invoke<GetAdminNetAclEntryStatus_INPUT, GetAdminNetAclEntryStatus_OUTPUT>("GetAdminNetAclEntryStatus",input, out output);
            outIsDefault = false;
            if(retVal == 0)
            {
                if (output.ContainsField("IsDefault"))
                    outIsDefault = output.IsDefault;
            }
            return retVal;
        }
        /// <summary>
        /// A null inEnabled leaves Enabled out of the input. A supplied value is sent as lowercase
        /// "true" or "false" by the setter.
        /// </summary>
        public virtual uint SetAclEnabledState(uint? inHandle, bool? inEnabled)
        {
            SetAclEnabledState_INPUT input = new SetAclEnabledState_INPUT(XmlNamespace);

            if (inHandle != null)
                input.Handle = (uint)inHandle;
            if (inEnabled != null)
                input.Enabled = (bool)inEnabled;

            SetAclEnabledState_OUTPUT output = new SetAclEnabledState_OUTPUT();
            uint retVal = Invoke<SetAclEnabledState_INPUT, SetAclEnabledState_OUTPUT>("SetAclEnabledState",input, out output);
            return retVal;
        }
        /// <summary>
        /// outEnabled is false on any non-zero result or missing field, so it can't be told apart
        /// from a disabled entry without the returned code.
        /// </summary>
        public virtual uint GetAclEnabledState(uint? inHandle, out bool outEnabled)
        {
            GetAclEnabledState_INPUT input = new GetAclEnabledState_INPUT(XmlNamespace);

            if (inHandle != null)
                input.Handle = (uint)inHandle;

            GetAclEnabledState_OUTPUT output = new GetAclEnabledState_OUTPUT();
            uint retVal = Invoke<GetAclEnabledState_INPUT, GetAclEnabledState_OUTPUT>("GetAclEnabledState",input, out output);
            outEnabled = false;
            if(retVal == 0)
            {
                if (output.ContainsField("Enabled"))
                    outEnabled = output.Enabled;
            }
            return retVal;
        }
        #endregion


        #region Enumeration / Deletion Helpers
        /// <summary>
        /// Passes client and cimKeys to CimBase.Enumerate for this type and wraps the result in a
        /// new Collection.
        /// </summary>
        public static Collection<AMT_AuthorizationService> Enumerate(Intel.Manageability.WSManagement.IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_AuthorizationService>(CimBase.Enumerate<AMT_AuthorizationService>(client, cimKeys));
        }
        /// <summary>
        /// Same as the overload above, without keys.
        /// </summary>
        public static Collection<AMT_AuthorizationService> Enumerate(Intel.Manageability.WSManagement.IWSManClient client)
        {
            return new Collection<AMT_AuthorizationService>(CimBase.Enumerate<AMT_AuthorizationService>(client));
        }
        #endregion

        #region Deletion
        /// <summary>
        /// Passes client to CimBase.Delete for this type. This method adds no logic of its own.
        /// </summary>
        public static void Delete(Intel.Manageability.WSManagement.IWSManClient client)
        {
            CimBase.Delete<AMT_AuthorizationService>(client);
        }
        #endregion

        #region Input Method Parameter Classes
        /// <summary>
        /// Input classes have write-only properties. Each setter converts its value to string form
        /// and stores it with SetOrAddField under a literal field name, which is the name the
        /// output getters and ContainsField checks also use.
        /// </summary>
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class AddUserAclEntryEx_INPUT : CimParams
        {
            public AddUserAclEntryEx_INPUT(string ns) : base(ns){}
            [CimField(false,false)]
            public virtual string DigestUsername{set{SetOrAddField("DigestUsername", value);}}
            [CimField(false,false)]
            public virtual byte[] DigestPassword{set{SetOrAddField("DigestPassword", Convert.ToBase64String((byte[])value));}}
            [CimField(false,false)]
            public virtual byte[] KerberosUserSid{set{SetOrAddField("KerberosUserSid", Convert.ToBase64String((byte[])value));}}
            [CimField(false,true)]
            public virtual uint AccessPermission{set{SetOrAddField("AccessPermission", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
            /// <summary>
            /// Each realm becomes its own string, and the array is stored as a multi-valued field.
            /// For example, {2,5} becomes ["2","5"], and an empty array stores an empty string
            /// array.
            /// </summary>
            [CimField(false,false)]
            public virtual uint[] Realms { set {List<string> tmpList = new List<string>(); foreach (uint val in (uint[])value ) tmpList.Add(val.ToString(CultureInfo.InvariantCulture));
                    SetOrAddField("Realms",tmpList.ToArray()); }
            }
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class AddUserAclEntryEx_OUTPUT : CimParams
        {
            /// <summary>
            /// Output classes are built with an empty namespace and are only read through getters
            /// after Invoke fills them.
            /// </summary>
            public AddUserAclEntryEx_OUTPUT() : base(String.Empty) {}
            [CimField(false,false)]
            public virtual uint Handle{get{return UInt32.Parse(this["Handle"][0], CultureInfo.InvariantCulture);}}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class EnumerateUserAclEntries_INPUT : CimParams
        {
            public EnumerateUserAclEntries_INPUT(string ns) : base(ns){}
            [CimField(false,true)]
            public virtual uint StartIndex{set{SetOrAddField("StartIndex", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class EnumerateUserAclEntries_OUTPUT : CimParams
        {
            public EnumerateUserAclEntries_OUTPUT() : base(String.Empty) {}
            [CimField(false,false)]
            public virtual uint TotalCount{get{return UInt32.Parse(this["TotalCount"][0], CultureInfo.InvariantCulture);}}
            [CimField(false,false)]
            public virtual uint HandlesCount{get{return UInt32.Parse(this["HandlesCount"][0], CultureInfo.InvariantCulture);}}
            [CimField(false,false)]
            public virtual uint[] Handles{get{List<uint> tmpArray = new List<uint>();foreach( string val in this["Handles"])tmpArray.Add(UInt32.Parse(val,CultureInfo.InvariantCulture));return tmpArray.ToArray();}}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetUserAclEntryEx_INPUT : CimParams
        {
            public GetUserAclEntryEx_INPUT(string ns) : base(ns){}
            [CimField(false,true)]
            public virtual uint Handle{set{SetOrAddField("Handle", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetUserAclEntryEx_OUTPUT : CimParams
        {
            public GetUserAclEntryEx_OUTPUT() : base(String.Empty) {}
            [CimField(false,false)]
            public virtual string DigestUsername{get{return this.GetField("DigestUsername")[0];}}
            [CimField(false,false)]
            public virtual byte[] DigestPassword{get{return Convert.FromBase64String(this.GetField("DigestPassword")[0]);}}
            [CimField(false,false)]
            public virtual byte[] KerberosUserSid{get{return Convert.FromBase64String(this.GetField("KerberosUserSid")[0]);}}
            [CimField(false,false)]
            public virtual uint AccessPermission{get{return UInt32.Parse(this["AccessPermission"][0], CultureInfo.InvariantCulture);}}
            [CimField(false,false)]
            public virtual uint[] Realms{get{List<uint> tmpArray = new List<uint>();foreach( string val in this["Realms"])tmpArray.Add(UInt32.Parse(val,CultureInfo.InvariantCulture));return tmpArray.ToArray();}}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class UpdateUserAclEntryEx_INPUT : CimParams
        {
            public UpdateUserAclEntryEx_INPUT(string ns) : base(ns){}
            [CimField(false,true)]
            public virtual uint Handle{set{SetOrAddField("Handle", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
            [CimField(false,false)]
            public virtual string DigestUsername{set{SetOrAddField("DigestUsername", value);}}
            [CimField(false,false)]
            public virtual byte[] DigestPassword{set{SetOrAddField("DigestPassword", Convert.ToBase64String((byte[])value));}}
            [CimField(false,false)]
            public virtual byte[] KerberosUserSid{set{SetOrAddField("KerberosUserSid", Convert.ToBase64String((byte[])value));}}
            [CimField(false,true)]
            public virtual uint AccessPermission{set{SetOrAddField("AccessPermission", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
            [CimField(false,false)]
            public virtual uint[] Realms { set {List<string> tmpList = new List<string>(); foreach (uint val in (uint[])value ) tmpList.Add(val.ToString(CultureInfo.InvariantCulture));
                    SetOrAddField("Realms",tmpList.ToArray()); }
            }
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class UpdateUserAclEntryEx_OUTPUT : CimParams
        {
            /// <summary>
            /// Has no getters, because UpdateUserAclEntryEx returns nothing beyond the uint result.
            /// </summary>
            public UpdateUserAclEntryEx_OUTPUT() : base(String.Empty) {}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class RemoveUserAclEntry_INPUT : CimParams
        {
            public RemoveUserAclEntry_INPUT(string ns) : base(ns){}
            [CimField(false,true)]
            public virtual uint Handle{set{SetOrAddField("Handle", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class RemoveUserAclEntry_OUTPUT : CimParams
        {
            public RemoveUserAclEntry_OUTPUT() : base(String.Empty) {}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class SetAdminAclEntryEx_INPUT : CimParams
        {
            public SetAdminAclEntryEx_INPUT(string ns) : base(ns){}
            [CimField(false,true)]
            public virtual string Username{set{SetOrAddField("Username", value);}}
            [CimField(false,true)]
            public virtual byte[] DigestPassword{set{SetOrAddField("DigestPassword", Convert.ToBase64String((byte[])value));}}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class SetAdminAclEntryEx_OUTPUT : CimParams
        {
            public SetAdminAclEntryEx_OUTPUT() : base(String.Empty) {}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAdminAclEntry_INPUT : CimParams
        {
            public GetAdminAclEntry_INPUT(string ns) : base(ns){}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAdminAclEntry_OUTPUT : CimParams
        {
            public GetAdminAclEntry_OUTPUT() : base(String.Empty) {}
            [CimField(false,false)]
            public virtual string Username{get{return this.GetField("Username")[0];}}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAdminAclEntryStatus_INPUT : CimParams
        {
            public GetAdminAclEntryStatus_INPUT(string ns) : base(ns){}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAdminAclEntryStatus_OUTPUT : CimParams
        {
            public GetAdminAclEntryStatus_OUTPUT() : base(String.Empty) {}
            [CimField(false,false)]
            public virtual bool IsDefault{get{return Boolean.Parse(this["IsDefault"][0]);}}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAdminNetAclEntryStatus_INPUT : CimParams
        {
            public GetAdminNetAclEntryStatus_INPUT(string ns) : base(ns){}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAdminNetAclEntryStatus_OUTPUT : CimParams
        {
            public GetAdminNetAclEntryStatus_OUTPUT() : base(String.Empty) {}
            [CimField(false,false)]
            public virtual bool IsDefault{get{return Boolean.Parse(this["IsDefault"][0]);}}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class SetAclEnabledState_INPUT : CimParams
        {
            public SetAclEnabledState_INPUT(string ns) : base(ns){}
            [CimField(false,true)]
            public virtual uint Handle{set{SetOrAddField("Handle", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
            [CimField(false,true)]
            public virtual bool Enabled{set{SetOrAddField("Enabled", ((bool)value).ToString().ToLower(CultureInfo.InvariantCulture));}}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class SetAclEnabledState_OUTPUT : CimParams
        {
            public SetAclEnabledState_OUTPUT() : base(String.Empty) {}
        }
        #endregion
        #region Input Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAclEnabledState_INPUT : CimParams
        {
            public GetAclEnabledState_INPUT(string ns) : base(ns){}
            [CimField(false,true)]
            public virtual uint Handle{set{SetOrAddField("Handle", ((uint)value).ToString(CultureInfo.InvariantCulture));}}
        }
        #endregion
        #region Output Method Parameter Classes
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuthorizationService", IsNullable = false)]
        private class GetAclEnabledState_OUTPUT : CimParams
        {
            public GetAclEnabledState_OUTPUT() : base(String.Empty) {}
            [CimField(false,true)]
            public virtual bool Enabled{get{return Boolean.Parse(this["Enabled"][0]);}}
        }
        #endregion
        #region Keys Class
        ///<summary>denotes class keys for _AMT_AuthorizationService</summary>
        public class CimKeys : CIM_Service.CimKeys
        {
            /// <summary>
            /// Adds no keys of its own to CIM_Service.CimKeys.
            /// </summary>
            public CimKeys() : base() {}
        }
        #endregion
    }
}
