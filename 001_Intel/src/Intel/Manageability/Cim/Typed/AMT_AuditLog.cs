/*
 * Maps the AMT_AuditLog CIM class onto typed properties and method wrappers over a field store
 * inherited from CIM_Log. Property getters parse the first string stored under a field name with
 * the invariant culture, and setters format the value back to text, so the store holds strings
 * only. Each method wrapper fills a private _INPUT parameter object with only the arguments that
 * are not null. It then calls the inherited generic Invoke with the method name and copies fields
 * of the matching _OUTPUT object into out parameters, but only when the return code is 0 and the
 * field is present. Static Enumerate and Delete pass straight through to CimBase.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Globalization;
using Intel.Manageability;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	/**
	 * Description: AMT_AuditLog Class that implements the CIM Object AMT_AuditLog
	 */
	[Serializable] [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog")] 
    [XmlRootAttribute("AMT_AuditLog", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
	public class AMT_AuditLog: CIM_Log
	{	
		#region Contructor(s)
		/**
         * Default Constructor
		 */	
		public AMT_AuditLog(){}
		
        /**
         * Constructor that accepts an XML string
		 * @param xml XML string used to construct object
		 */	
		public AMT_AuditLog(string xml):base((IWSManClient)null){Deserialize(xml);}
		
        /**
         * Constructor that accepts an IWSManClient stack
         * @param client WSMan stack used to communicate with device
		 */	
		public AMT_AuditLog(IWSManClient client):base(client){}
		#endregion
		
		#region Properties
		/// <summary>
		/// AuditState
		/// </summary>
        [CimField(false,true)]
		public virtual uint AuditState
		{
            // Reads the first string of the field and parses it with the invariant culture; text
            // such as "1,000" throws FormatException and "-1" or anything above uint.MaxValue
            // throws OverflowException instead of returning a value.
            get{ return uint.Parse(this["AuditState"][0],CultureInfo.InvariantCulture);}
            // Formatting with the invariant culture makes the stored text parse back to the same
            // number in the getter above, e.g. 3 is stored as "3" on any machine culture.
            set { SetOrAddField("AuditState", value.ToString(CultureInfo.InvariantCulture)); }
		}
		
		/// <summary>
		/// MaxAllowedAuditors
		/// </summary>
        [CimField(false,true)]
		public virtual ushort MaxAllowedAuditors
		{
            // ushort holds 0 to 65535, so a stored "70000" makes this getter throw
            // OverflowException.
            get{ return ushort.Parse(this["MaxAllowedAuditors"][0],CultureInfo.InvariantCulture);}
            set { SetOrAddField("MaxAllowedAuditors", value.ToString(CultureInfo.InvariantCulture)); }
		}
		
		/// <summary>
		/// MinDaysToKeep
		/// </summary>
        public virtual void RemoveMinDaysToKeep(){RemoveField("MinDaysToKeep");}
        /// <summary>
        /// Lets callers test for the optional field before the getter parses it;
        /// RemoveMinDaysToKeep drops the field from the instance rather than setting a value.
        /// </summary>
        public virtual bool MinDaysToKeepExist{get{return ContainsField("MinDaysToKeep");}}
        [CimField(false,false)]
		public virtual byte MinDaysToKeep
		{
            // byte holds 0 to 255, so a stored "300" throws OverflowException.
            get{ return byte.Parse(this["MinDaysToKeep"][0],CultureInfo.InvariantCulture);}
            set { SetOrAddField("MinDaysToKeep", value.ToString(CultureInfo.InvariantCulture)); }
		}
		
		/// <summary>
		/// Name
		/// </summary>
        [CimField(true,true)]
        public override string Name
		{
            // Overrides the CIM_Log member and reads through GetField instead of the indexer; the
            // string is returned as stored, with no parsing.
            get { return GetField("Name")[0]; }
            set { SetOrAddField("Name", value); }
		}
		
		/// <summary>
		/// PercentageFree
		/// </summary>
        [CimField(false,true)]
		public virtual uint PercentageFree
		{
            get{ return uint.Parse(this["PercentageFree"][0],CultureInfo.InvariantCulture);}
            set { SetOrAddField("PercentageFree", value.ToString(CultureInfo.InvariantCulture)); }
		}
		
		/// <summary>
		/// StoragePolicy
		/// </summary>
        public virtual void RemoveStoragePolicy(){RemoveField("StoragePolicy");}
        /// <summary>
        /// StoragePolicy follows the same optional pattern as MinDaysToKeep: an existence check, a
        /// removal method and a byte parse.
        /// </summary>
        public virtual bool StoragePolicyExist{get{return ContainsField("StoragePolicy");}}
        [CimField(false,false)]
		public virtual byte StoragePolicy
		{
            get{ return byte.Parse(this["StoragePolicy"][0],CultureInfo.InvariantCulture);}
            set { SetOrAddField("StoragePolicy", value.ToString(CultureInfo.InvariantCulture)); }
		}
		
		/// <summary>
		/// TimeOfLastRecord
		/// </summary>
        public virtual void RemoveTimeOfLastRecord(){RemoveField("TimeOfLastRecord");}
        public virtual bool TimeOfLastRecordExist{get{return ContainsField("TimeOfLastRecord");}}
        [CimField(false,false)]
		public virtual CimDateTime TimeOfLastRecord
		{
			// Date-time text round-trips through CimDateTime.Parse and ToString; unlike the
			// numeric fields, no culture is passed here.
			get{ return CimDateTime.Parse(this["TimeOfLastRecord"][0]);}
            set { SetOrAddField("TimeOfLastRecord", value.ToString()); }
		}
		
		#endregion
		
		#region Methods
			
		#region New "ForLaterUse"
		
		/// <summary>
		/// Request /Response object for ReadRecords
		/// </summary>
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class ReadRecords_INPUT: CimParams
		{
			/// <summary>
			/// Input-side properties have only setters, because the object is written once before
			/// Invoke and never read back in this class.
			/// </summary>
			[CimField(false,true)]
			public virtual uint StartIndex
			{
                set { SetOrAddField("StartIndex", value.ToString(CultureInfo.InvariantCulture)); }
			}
        
			/// <summary>
			/// Callers pass the owning instance's XmlNamespace, so the request parameters are built
			/// in the same namespace as the instance.
			/// </summary>
			public ReadRecords_INPUT(string ns):base(ns){}
		}
		
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class ReadRecords_OUTPUT: CimParams
		{
			/// <summary>
			/// Output-side properties have only getters and parse values out of the response fields
			/// on each read.
			/// </summary>
			[CimField(false,false)]
			public virtual uint TotalRecordCount
			{
                get { return uint.Parse(this["TotalRecordCount"][0], CultureInfo.InvariantCulture); }
			}
			[CimField(false,false)]
			public virtual uint RecordsReturned
			{
                get { return uint.Parse(this["RecordsReturned"][0], CultureInfo.InvariantCulture); }
			}
			[CimField(false,false)]
			public virtual string[] EventRecords
			{
                // Returns the whole string array of the field, not just its first element.
                get { return this["EventRecords"]; }
			}
			
			public ReadRecords_OUTPUT():base(""){}
		}
			
		#endregion
		
		
		#region ForLaterUse
		
		/// <summary>
		/// Request /Response object for SetAuditLock
		/// </summary>
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class SetAuditLock_INPUT: CimParams
		{
			[CimField(false,false)]
			public virtual uint LockTimeoutInSeconds
			{
                set { SetOrAddField("LockTimeoutInSeconds", value.ToString(CultureInfo.InvariantCulture)); }
			}
			[CimField(false,true)]
			public virtual uint Flag
			{
                set { SetOrAddField("Flag", value.ToString(CultureInfo.InvariantCulture)); }
			}
			[CimField(false,false)]
			public virtual uint Handle
			{
                set { SetOrAddField("Handle", value.ToString(CultureInfo.InvariantCulture)); }
			}
        
			public SetAuditLock_INPUT(string ns):base(ns){}
		}
		
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class SetAuditLock_OUTPUT: CimParams
		{
			[CimField(false,false)]
			public virtual uint Handle
			{
                get { return uint.Parse(this["Handle"][0], CultureInfo.InvariantCulture); }
			}
			
			public SetAuditLock_OUTPUT():base(""){}
		}
			
		#endregion
		
		
		#region ForLaterUse
		
		/// <summary>
		/// Request /Response object for ExportAuditLogSignature
		/// </summary>
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class ExportAuditLogSignature_INPUT: CimParams
		{
			[CimField(false,true)]
			public virtual uint SigningMechanism
			{
                set { SetOrAddField("SigningMechanism", value.ToString(CultureInfo.InvariantCulture)); }
			}
        
			public ExportAuditLogSignature_INPUT(string ns):base(ns){}
		}
		
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class ExportAuditLogSignature_OUTPUT: CimParams
		{
			[CimField(false,false)]
			public virtual uint TotalRecordCount
			{
                get { return uint.Parse(this["TotalRecordCount"][0], CultureInfo.InvariantCulture); }
			}
			[CimField(false,false)]
			public virtual CimDateTime StartLogTime
			{
				get{ return CimDateTime.Parse(this["StartLogTime"][0]);}
			}
			[CimField(false,false)]
			public virtual CimDateTime EndLogTime
			{
				get{ return CimDateTime.Parse(this["EndLogTime"][0]);}
			}
			[CimField(false,false)]
			public virtual CimDateTime GenerationTime
			{
				get{ return CimDateTime.Parse(this["GenerationTime"][0]);}
			}
			[CimField(false,false)]
			public virtual string UUID
			{
                get { return GetField("UUID")[0]; }
			}
			[CimField(false,false)]
			public virtual string FQDN
			{
                get { return GetField("FQDN")[0]; }
			}
			[CimField(false,false)]
			public virtual uint SignatureMechanism
			{
                get { return uint.Parse(this["SignatureMechanism"][0], CultureInfo.InvariantCulture); }
			}
			[CimField(false,false)]
			public virtual byte[] Signature
			{
                // The field holds base64 text that is decoded on each read, e.g. "AQID" becomes
                // bytes 1, 2, 3; invalid base64 throws FormatException.
                get { return Convert.FromBase64String(GetField("Signature")[0]); }
			}
			[CimField(false,false)]
			public virtual ushort[] LengthOfCertificates
			{
				get
				{
					// Each element of the multi-valued field is parsed on its own, so a response
					// holding "512" and "1024" yields [512, 1024]; any element outside 0 to 65535
					// throws OverflowException.
					string[] retStringArray=this["LengthOfCertificates"];
					List<ushort> arrayList = new List<ushort>();
					foreach (string s in retStringArray)
					{
						arrayList.Add(ushort.Parse(s,CultureInfo.InvariantCulture));
					}
					return arrayList.ToArray();
				}
			}
			[CimField(false,false)]
			public virtual byte[] Certificates
			{
                get { return Convert.FromBase64String(GetField("Certificates")[0]); }
			}
			
			public ExportAuditLogSignature_OUTPUT():base(""){}
		}
			
		#endregion
		
		
		#region ForLaterUse
		
		/// <summary>
		/// Request /Response object for SetSigningKeyMaterial
		/// </summary>
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class SetSigningKeyMaterial_INPUT: CimParams
		{
			[CimField(false,true)]
			public virtual uint SigningMechanismType
			{
                set { SetOrAddField("SigningMechanismType", value.ToString(CultureInfo.InvariantCulture)); }
			}
			[CimField(false,true)]
			public virtual byte[] SigningKey
			{
                // Key bytes travel as base64 text, so [1, 2, 3] is stored as "AQID".
                set { SetOrAddField("SigningKey", Convert.ToBase64String(value)); }
			}
			[CimField(false,true)]
			public virtual ushort[] LengthOfCertificates
			{
				// Each length becomes its own string element, so [512, 1024] is stored as the two
				// values "512" and "1024" under one field; a null array would throw in the
				// foreach, which is why the caller checks for null first.
				set
				{
					List<string> values = new List<string>();
					foreach (ushort v in value)
					{
						values.Add(v.ToString(CultureInfo.InvariantCulture));
					}
					SetOrAddField("LengthOfCertificates", values.ToArray());
				}
			}
			[CimField(false,true)]
			public virtual byte[] Certificates
			{
                set { SetOrAddField("Certificates", Convert.ToBase64String(value)); }
			}
        
			public SetSigningKeyMaterial_INPUT(string ns):base(ns){}
		}
		
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditLog", IsNullable = false)]
		private class SetSigningKeyMaterial_OUTPUT: CimParams
		{
			
			public SetSigningKeyMaterial_OUTPUT():base(""){}
		}
			
		#endregion
		
		#region New "CreateInstance"

        /**
         * Method that returns a collection of AMT_AuditLog instances
         * @param client IWSManClient object used to communicate with device
		 */	
        public static Collection<AMT_AuditLog> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // The keys narrow which instances are enumerated; the resulting list is wrapped in a
            // Collection for the public return type.
            List<AMT_AuditLog> AMT_AuditLogList = CimBase.Enumerate<AMT_AuditLog>(client, cimKeys);
            Collection<AMT_AuditLog> AMT_AuditLogCollection = new Collection<AMT_AuditLog>(AMT_AuditLogList);
            return AMT_AuditLogCollection;
        }

        /**
         * Method that returns a collection of AMT_AuditLog instances
         * @param client IWSManClient object used to communicate with device
		 */	
        public static Collection<AMT_AuditLog> Enumerate(IWSManClient client)
        {
            List<AMT_AuditLog> AMT_AuditLogList = CimBase.Enumerate<AMT_AuditLog>(client);
            Collection<AMT_AuditLog> AMT_AuditLogCollection = new Collection<AMT_AuditLog>(AMT_AuditLogList);
            return AMT_AuditLogCollection;
        }

        /*
         * Method that deletes an instance of AMT_AuditLog
         * @param client IWSManClient object used to communicate with device (no return value)
		 */	
        public static void Delete(IWSManClient client)
        {
            // Delete is generic on this type and takes only the client, with no keys.
            CimBase.Delete<AMT_AuditLog>(client);
        }
	    #endregion

		
		#region existing "Invoke" overloaded method
		
		/**
		 * Method :ReadRecords type ANYTHING
		 */
        public virtual uint ReadRecords(uint? inStartIndex, out uint outTotalRecordCount, out uint outRecordsReturned, out string[] outEventRecords)
		{
            // The request is created in this instance's XmlNamespace; a null inStartIndex leaves
            // StartIndex out of the request entirely instead of sending 0.
            ReadRecords_INPUT i=new ReadRecords_INPUT(XmlNamespace);
			if (inStartIndex!=null)
			{
                i.StartIndex = (uint)inStartIndex;
			}
            ReadRecords_OUTPUT o = new ReadRecords_OUTPUT();
            // rc is the method's return code, and 0 is the only value treated as success below.
            uint rc = Invoke<ReadRecords_INPUT, ReadRecords_OUTPUT>("ReadRecords", i, out o);
			// Out parameters are reset after the call so every path assigns them; on a nonzero rc
			// the caller gets 0, 0 and null.
			outTotalRecordCount=default(uint);
			outRecordsReturned=default(uint);
            outEventRecords = default(string[]);
            if (rc == 0)
			{
                // Each output is copied only if the response contains it: with rc 0 and a response
                // holding TotalRecordCount "12" but no EventRecords, outTotalRecordCount is 12 and
                // outEventRecords stays null.
                if (o.ContainsField("TotalRecordCount"))
                {
                    outTotalRecordCount = (uint)o.TotalRecordCount;
                }
                if (o.ContainsField("RecordsReturned"))
                {
                    outRecordsReturned = (uint)o.RecordsReturned;
                }
                if (o.ContainsField("EventRecords"))
                {
                    outEventRecords = (string[])o.EventRecords;
                }
			}
			// The out values carry data only when this code is 0, so callers must check it first.
			return rc;
		}
		/**
		 * Method :SetAuditLock type ANYTHING
		 */
        public virtual uint SetAuditLock(uint? inLockTimeoutInSeconds, uint? inFlag, uint? inHandle, out uint outHandle)
		{
            // Each nullable argument is sent only when it has a value, so SetAuditLock(null, 1,
            // null, out h) sends just Flag with value 1.
            SetAuditLock_INPUT i = new SetAuditLock_INPUT(XmlNamespace);
            if (inLockTimeoutInSeconds != null)
			{
                i.LockTimeoutInSeconds = (uint)inLockTimeoutInSeconds;
			}
            if (inFlag != null)
			{
                i.Flag = (uint)inFlag;
			}
            if (inHandle != null)
			{
                i.Handle = (uint)inHandle;
			}
            SetAuditLock_OUTPUT o = new SetAuditLock_OUTPUT();
            uint rc = Invoke<SetAuditLock_INPUT, SetAuditLock_OUTPUT>("SetAuditLock", i, out o);
			// outHandle stays 0 unless rc is 0 and the response holds a Handle field, so 0 is also
			// what a failed call reports.
			outHandle=default(uint);
            if (rc == 0)
			{
                if (o.ContainsField("Handle"))
                {
                    outHandle = (uint)o.Handle;
                }
			}
			return rc;
		}
		/**
		 * Method :ExportAuditLogSignature type ANYTHING
		 */
        public virtual uint ExportAuditLogSignature(uint? inSigningMechanism, out uint outTotalRecordCount, out CimDateTime outStartLogTime, out CimDateTime outEndLogTime, out CimDateTime outGenerationTime, out string outUUID, out string outFQDN, out uint outSignatureMechanism, out Byte[] outSignature, out ushort[] outLengthOfCertificates, out Byte[] outCertificates)
		{
            // Only the signing mechanism goes in the request; every other value comes back in the
            // response.
            ExportAuditLogSignature_INPUT i = new ExportAuditLogSignature_INPUT(XmlNamespace);
            if (inSigningMechanism != null)
			{
                i.SigningMechanism = (uint)inSigningMechanism;
			}
            ExportAuditLogSignature_OUTPUT o = new ExportAuditLogSignature_OUTPUT();
            uint rc = Invoke<ExportAuditLogSignature_INPUT, ExportAuditLogSignature_OUTPUT>("ExportAuditLogSignature", i, out o);
			// All ten out parameters are defaulted first, so a nonzero rc returns zeros and nulls
			// without reading the response.
			outTotalRecordCount=default(uint);
			outStartLogTime=default(CimDateTime);
			outEndLogTime=default(CimDateTime);
			outGenerationTime=default(CimDateTime);
			outUUID=default(string);
			outFQDN=default(string);
			outSignatureMechanism=default(uint);
			outSignature=default(Byte[]);
			outLengthOfCertificates=default(ushort[]);
            outCertificates = default(Byte[]);
            if (rc == 0)
			{
                if (o.ContainsField("TotalRecordCount"))
                {
                    outTotalRecordCount = (uint)o.TotalRecordCount;
                }
                if (o.ContainsField("StartLogTime"))
                {
                    outStartLogTime = (CimDateTime)o.StartLogTime;
                }
                if (o.ContainsField("EndLogTime"))
                {
                    outEndLogTime = (CimDateTime)o.EndLogTime;
                }
                if (o.ContainsField("GenerationTime"))
                {
                    outGenerationTime = (CimDateTime)o.GenerationTime;
                }
                if (o.ContainsField("UUID"))
                {
                    outUUID = (string)o.UUID;
                }
                if (o.ContainsField("FQDN"))
                {
                    outFQDN = (string)o.FQDN;
                }
                if (o.ContainsField("SignatureMechanism"))
                {
                    outSignatureMechanism = (uint)o.SignatureMechanism;
                }
                // Signature and Certificates are base64-decoded by the output getters, so a
                // malformed field throws FormatException at this point rather than yielding an
                // empty array.
                if (o.ContainsField("Signature"))
                {
                    outSignature = (Byte[])o.Signature;
                }
                if (o.ContainsField("LengthOfCertificates"))
                {
                    // The certificate lengths are parsed element by element in the getter, one
                    // ushort per string in the response field.
                    outLengthOfCertificates = (ushort[])o.LengthOfCertificates;
                }
                if (o.ContainsField("Certificates"))
                {
                    outCertificates = (Byte[])o.Certificates;
                }
			}
			return rc;
		}
		/**
		 * Method :SetSigningKeyMaterial type ANYTHING
		 */
        public virtual uint SetSigningKeyMaterial(uint? inSigningMechanismType, Byte[] inSigningKey, ushort[] inLengthOfCertificates, Byte[] inCertificates)
		{
            // Reference-type arguments are checked for null because the setters base64-encode or
            // iterate them; a null argument is simply left out of the request.
            SetSigningKeyMaterial_INPUT i = new SetSigningKeyMaterial_INPUT(XmlNamespace);
            if (inSigningMechanismType != null)
			{
                i.SigningMechanismType = (uint)inSigningMechanismType;
			}
            if (inSigningKey != null)
			{
                i.SigningKey = (Byte[])inSigningKey;
			}
            if (inLengthOfCertificates != null)
			{
                i.LengthOfCertificates = (ushort[])inLengthOfCertificates;
			}
            if (inCertificates != null)
			{
                i.Certificates = (Byte[])inCertificates;
			}
            SetSigningKeyMaterial_OUTPUT o = new SetSigningKeyMaterial_OUTPUT();
            // The output type declares no fields, so rc is the only result of this call.
            uint rc = Invoke<SetSigningKeyMaterial_INPUT, SetSigningKeyMaterial_OUTPUT>("SetSigningKeyMaterial", i, out o);
			return rc;
		}
		#endregion
		#endregion
		
		/// <summary>
		/// Class used to support keys for the AMT_AuditLog Class
		/// </summary>
		public new class CimKeys : CIM_Log.CimKeys
		{
			/// <summary>
			/// The Name key is read and written through GetKey and SetOrAddKey; set it and pass the
			/// keys to Enumerate to filter instances.
			/// </summary>
			public virtual string Name { get { return GetKey("Name"); } set { SetOrAddKey("Name", value); } }
		}
    }
}
