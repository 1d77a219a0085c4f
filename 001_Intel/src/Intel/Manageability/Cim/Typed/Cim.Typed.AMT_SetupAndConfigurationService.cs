/*
 * Wraps one AMT setup-and-configuration object that is exchanged over WS-Management, turning its
 * string-valued fields into typed properties and its remote methods into ordinary calls. Each
 * stored field has a Remove method, an Exist check and a typed accessor. Numbers are converted
 * with the invariant culture, booleans are stored as lowercase text and byte arrays as base64.
 * Each remote method fills a nested input class built with the instance's XmlNamespace, passes it
 * to Invoke, and copies values out of the matching output class only when the returned code is
 * zero. The static Enumerate and Delete methods forward to the generic helpers of the base class.
 */
namespace Intel.Manageability.Cim.Typed
{
	using System;
	using System.Collections.ObjectModel;
	using System.Globalization;
	using Intel.Manageability;
	using Intel.Manageability.Cim.Untyped;
	using Intel.Manageability.WSManagement;
	using System.Xml.Serialization;
	using System.Collections.Generic;

	/// <summary>
	/// The XmlType and XmlRoot attributes tie serialization of this class to its schema namespace,
	/// with the class name as the root element name. Field storage, Invoke, Enumerate and Delete
	/// come from the CIM_CredentialManagementService base.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService")]
	[XmlRoot("AMT_SetupAndConfigurationService", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService",IsNullable = false)]
	public class AMT_SetupAndConfigurationService : CIM_CredentialManagementService
	{
		
		/// <summary>
		/// XmlSerializer needs a public parameterless constructor for any type it serializes. This
		/// constructor attaches no client.
		/// </summary>
		public AMT_SetupAndConfigurationService()
		{
		}
		
		/// <summary>
		/// Builds an instance with no client attached. Deserialize loads the fields from the given
		/// XML, so the property getters return whatever that XML held.
		/// </summary>
		public AMT_SetupAndConfigurationService(string xml) : base((IWSManClient)null)
		{
			Deserialize(xml);
		}
		
		/// <summary>
		/// Keeps the client, which the base class uses for the remote calls made through Invoke.
		/// </summary>
		public AMT_SetupAndConfigurationService(IWSManClient client) : base(client)
		{
		}
		
		/// <summary>
		/// Drops the stored field. To avoid reading a field that is absent, check
		/// ConfigurationServerFQDNExist before reading the property.
		/// </summary>
		public virtual void RemoveConfigurationServerFQDN()
		{
			RemoveField("ConfigurationServerFQDN");
		}
		
		public virtual bool ConfigurationServerFQDNExist
		{
			get
			{
				return ContainsField("ConfigurationServerFQDN");
			}
		}
		
		[CimField(false,false)]
		public virtual string ConfigurationServerFQDN
		{
			get
			{
				// Reads only the first stored value and converts it with an as-cast, so a value
				// that is not a string gives null instead of throwing.
				return GetField("ConfigurationServerFQDN")[0] as string;
			}
			
			set
			{
				// Writes to the same field name that the getter reads. The string is stored as
				// given, with no conversion.
				SetOrAddField("ConfigurationServerFQDN", value);
			}
		}
		
		public virtual void RemovePasswordModel()
		{
			RemoveField("PasswordModel");
		}
		
		public virtual bool PasswordModelExist
		{
			get
			{
				return ContainsField("PasswordModel");
			}
		}
		
		[CimField(false,false)]
		public virtual byte PasswordModel
		{
			get
			{
				// Parses the first stored value as an unsigned byte. For example, "200" gives 200,
				// "300" throws OverflowException and "abc" throws FormatException.
				return Byte.Parse(this ["PasswordModel"] [0], CultureInfo.InvariantCulture);
			}
			
			set
			{
				// Writes with the invariant culture, so the text matches what the getter parses
				// back whatever the thread culture is. For example, 3 is stored as "3".
				SetOrAddField("PasswordModel", value.ToString(CultureInfo.InvariantCulture));
			}
		}
		
		public virtual void RemoveProvisioningMode()
		{
			RemoveField("ProvisioningMode");
		}
		
		public virtual bool ProvisioningModeExist
		{
			get
			{
				return ContainsField("ProvisioningMode");
			}
		}
		
		[CimField(false,false)]
		public virtual byte ProvisioningMode
		{
			get
			{
				// Parses the value the same way as PasswordModel, so only text for 0 to 255
				// parses.
				return Byte.Parse(this ["ProvisioningMode"] [0], CultureInfo.InvariantCulture);
			}
			
			set
			{
				SetOrAddField("ProvisioningMode", value.ToString(CultureInfo.InvariantCulture));
			}
		}
		
		public virtual void RemoveProvisioningPID()
		{
			RemoveField("ProvisioningPID");
		}
		
		public virtual bool ProvisioningPIDExist
		{
			get
			{
				return ContainsField("ProvisioningPID");
			}
		}
		
		[CimField(false,false)]
		public virtual byte[] ProvisioningPID
		{
			get
			{
				// Decodes the first stored value from base64. Text that is not valid base64 throws
				// FormatException, and a null or non-string value throws ArgumentNullException.
				return Convert.FromBase64String(GetField("ProvisioningPID")[0] as string);
			}
			
			set
			{
				// Encodes the bytes as base64, so {1, 2, 3} is stored as "AQID". Assigning null
				// throws ArgumentNullException before anything is stored.
				SetOrAddField("ProvisioningPID", Convert.ToBase64String(value));
			}
		}
		
		public virtual void RemoveProvisioningServerOTP()
		{
			RemoveField("ProvisioningServerOTP");
		}
		
		public virtual bool ProvisioningServerOTPExist
		{
			get
			{
				return ContainsField("ProvisioningServerOTP");
			}
		}
		
		[CimField(false,false)]
		public virtual byte[] ProvisioningServerOTP
		{
			get
			{
				// Decoded from base64 in the same way as ProvisioningPID.
				return Convert.FromBase64String(GetField("ProvisioningServerOTP")[0] as string);
			}
			
			set
			{
				// Encoded to base64 in the same way as ProvisioningPID. A null array is rejected
				// by Convert.
				SetOrAddField("ProvisioningServerOTP", Convert.ToBase64String(value));
			}
		}
		
		public virtual void RemoveProvisioningState()
		{
			RemoveField("ProvisioningState");
		}
		
		public virtual bool ProvisioningStateExist
		{
			get
			{
				return ContainsField("ProvisioningState");
			}
		}
		
		[CimField(false,false)]
		public virtual byte ProvisioningState
		{
			get
			{
				// Parsed as a byte with the invariant culture, like the other byte fields.
				return Byte.Parse(this ["ProvisioningState"] [0], CultureInfo.InvariantCulture);
			}
			
			set
			{
				SetOrAddField("ProvisioningState", value.ToString(CultureInfo.InvariantCulture));
			}
		}
		
		public virtual void RemoveZeroTouchConfigurationEnabled()
		{
			RemoveField("ZeroTouchConfigurationEnabled");
		}
		
		public virtual bool ZeroTouchConfigurationEnabledExist
		{
			get
			{
				return ContainsField("ZeroTouchConfigurationEnabled");
			}
		}
		
		[CimField(false,false)]
		public virtual bool ZeroTouchConfigurationEnabled
		{
			get
			{
				// Boolean.Parse accepts "true" or "false" in any letter case and throws
				// FormatException on anything else, including "1" or "0".
				return Boolean.Parse(this ["ZeroTouchConfigurationEnabled"] [0]);
			}
			
			set
			{
				// bool.ToString gives "True" or "False". Lowering it stores "true" or "false",
				// which Boolean.Parse reads back.
				SetOrAddField("ZeroTouchConfigurationEnabled", value.ToString().ToLower(CultureInfo.InvariantCulture));
			}
		}
		
		public virtual void RemoveDhcpDNSSuffix()
		{
			RemoveField("DhcpDNSSuffix");
		}
		
		public virtual bool DhcpDNSSuffixExist
		{
			get
			{
				return ContainsField("DhcpDNSSuffix");
			}
		}
		
		[CimField(false,false)]
		public virtual string DhcpDNSSuffix
		{
			get
			{
				// Same first-value, as-cast read as ConfigurationServerFQDN.
				return GetField("DhcpDNSSuffix")[0] as string;
			}
			
			set
			{
				SetOrAddField("DhcpDNSSuffix", value);
			}
		}

		#region Methods
		/// <summary>
		/// This parameter class has no fields, so the CommitChanges request carries no arguments.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class CommitChanges_INPUT : CimParams
		{
			/// <summary>
			/// The input takes the namespace that the calling method passes in, which is always the
			/// instance's XmlNamespace.
			/// </summary>
			public CommitChanges_INPUT (string ns) : base(ns) {}
		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class CommitChanges_OUTPUT : CimParams
		{
			/// <summary>
			/// Output classes are built with an empty namespace, unlike the inputs.
			/// </summary>
			public CommitChanges_OUTPUT () : base(String.Empty) {}
		}

		
		/// <summary>
		/// Returns the code from Invoke directly. No output fields are read.
		/// </summary>
		public virtual uint CommitChanges()
		{
			CommitChanges_INPUT inParam = new CommitChanges_INPUT(XmlNamespace);
			CommitChanges_OUTPUT outParam = new CommitChanges_OUTPUT();
			return Invoke<CommitChanges_INPUT, CommitChanges_OUTPUT>("CommitChanges", inParam, out outParam);
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class Unprovision_INPUT : CimParams
		{
			public Unprovision_INPUT (string ns) : base(ns) {}

			/// <summary>
			/// This property is write-only. The value is stored in invariant-culture text, so 2 is
			/// sent as "2".
			/// </summary>
			[CimField(false,false)]
			public virtual uint ProvisioningMode
			{
				set
				{
					SetOrAddField("ProvisioningMode", value.ToString(CultureInfo.InvariantCulture));
				}
			}

		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class Unprovision_OUTPUT : CimParams
		{
			public Unprovision_OUTPUT () : base(String.Empty) {}
		}

		
		/// <summary>
		/// Passing null leaves ProvisioningMode out of the request completely, instead of sending a
		/// default value.
		/// </summary>
		public virtual uint Unprovision(uint? inProvisioningMode)
		{
			Unprovision_INPUT inParam = new Unprovision_INPUT(XmlNamespace);
			// The field is added only when the caller supplies a value, because the setter always
			// adds it.
			if (inProvisioningMode != null)
			{
				inParam.ProvisioningMode =  (uint) inProvisioningMode;
			}

			Unprovision_OUTPUT outParam = new Unprovision_OUTPUT();
			return Invoke<Unprovision_INPUT, Unprovision_OUTPUT>("Unprovision", inParam, out outParam);
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class PartialUnprovision_INPUT : CimParams
		{
			public PartialUnprovision_INPUT (string ns) : base(ns) {}
		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class PartialUnprovision_OUTPUT : CimParams
		{
			public PartialUnprovision_OUTPUT () : base(String.Empty) {}
		}

		
		/// <summary>
		/// Takes no arguments and returns the raw code from Invoke, like CommitChanges.
		/// </summary>
		public virtual uint PartialUnprovision()
		{
			PartialUnprovision_INPUT inParam = new PartialUnprovision_INPUT(XmlNamespace);
			PartialUnprovision_OUTPUT outParam = new PartialUnprovision_OUTPUT();
			return Invoke<PartialUnprovision_INPUT, PartialUnprovision_OUTPUT>("PartialUnprovision", inParam, out outParam);
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class ResetFlashWearOutProtection_INPUT : CimParams
		{
			public ResetFlashWearOutProtection_INPUT (string ns) : base(ns) {}
		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class ResetFlashWearOutProtection_OUTPUT : CimParams
		{
			public ResetFlashWearOutProtection_OUTPUT () : base(String.Empty) {}
		}

		
		/// <summary>
		/// Follows the same pattern: an empty input, no output fields read, and the Invoke code
		/// returned.
		/// </summary>
		public virtual uint ResetFlashWearOutProtection()
		{
			ResetFlashWearOutProtection_INPUT inParam = new ResetFlashWearOutProtection_INPUT(XmlNamespace);
			ResetFlashWearOutProtection_OUTPUT outParam = new ResetFlashWearOutProtection_OUTPUT();
			return Invoke<ResetFlashWearOutProtection_INPUT, ResetFlashWearOutProtection_OUTPUT>("ResetFlashWearOutProtection", inParam, out outParam);
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class ExtendProvisioningPeriod_INPUT : CimParams
		{
			public ExtendProvisioningPeriod_INPUT (string ns) : base(ns) {}

			/// <summary>
			/// Write-only. The duration is stored as invariant-culture text.
			/// </summary>
			[CimField(false,false)]
			public virtual uint Duration
			{
				set
				{
					SetOrAddField("Duration", value.ToString(CultureInfo.InvariantCulture));
				}
			}

		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class ExtendProvisioningPeriod_OUTPUT : CimParams
		{
			public ExtendProvisioningPeriod_OUTPUT () : base(String.Empty) {}
		}

		
		/// <summary>
		/// Passing null sends the request without a Duration field.
		/// </summary>
		public virtual uint ExtendProvisioningPeriod(uint? inDuration)
		{
			ExtendProvisioningPeriod_INPUT inParam = new ExtendProvisioningPeriod_INPUT(XmlNamespace);
			if (inDuration != null)
			{
				inParam.Duration =  (uint) inDuration;
			}

			ExtendProvisioningPeriod_OUTPUT outParam = new ExtendProvisioningPeriod_OUTPUT();
			return Invoke<ExtendProvisioningPeriod_INPUT, ExtendProvisioningPeriod_OUTPUT>("ExtendProvisioningPeriod", inParam, out outParam);
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class SetMEBxPassword_INPUT : CimParams
		{
			public SetMEBxPassword_INPUT (string ns) : base(ns) {}

			/// <summary>
			/// The password is stored as the plain string given, with no encoding.
			/// </summary>
			[CimField(false,false)]
			public virtual string Password
			{
				set
				{
					SetOrAddField("Password", value);
				}
			}

		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class SetMEBxPassword_OUTPUT : CimParams
		{
			public SetMEBxPassword_OUTPUT () : base(String.Empty) {}
		}

		
		/// <summary>
		/// Passing null leaves the Password field out of the request.
		/// </summary>
		public virtual uint SetMEBxPassword(string inPassword)
		{
			SetMEBxPassword_INPUT inParam = new SetMEBxPassword_INPUT(XmlNamespace);
			if (inPassword != null)
			{
				inParam.Password =  inPassword;
			}

			SetMEBxPassword_OUTPUT outParam = new SetMEBxPassword_OUTPUT();
			return Invoke<SetMEBxPassword_INPUT, SetMEBxPassword_OUTPUT>("SetMEBxPassword", inParam, out outParam);
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class SetTLSPSK_INPUT : CimParams
		{
			public SetTLSPSK_INPUT (string ns) : base(ns) {}

			/// <summary>
			/// Write-only. The bytes are base64-encoded before they are stored.
			/// </summary>
			[CimField(false,false)]
			public virtual byte[] PID
			{
				set
				{
					SetOrAddField("PID", Convert.ToBase64String(value));
				}
			}

			/// <summary>
			/// Encoded the same way as PID.
			/// </summary>
			[CimField(false,false)]
			public virtual byte[] PPS
			{
				set
				{
					SetOrAddField("PPS", Convert.ToBase64String(value));
				}
			}

		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class SetTLSPSK_OUTPUT : CimParams
		{
			public SetTLSPSK_OUTPUT () : base(String.Empty) {}
		}

		
		/// <summary>
		/// Each array is optional on its own. If only inPPS is null, the request carries PID alone,
		/// and the reverse is also true.
		/// </summary>
		public virtual uint SetTLSPSK(byte[] inPID, byte[] inPPS)
		{
			SetTLSPSK_INPUT inParam = new SetTLSPSK_INPUT(XmlNamespace);
			if (inPID != null)
			{
				inParam.PID =  inPID;
			}

			if (inPPS != null)
			{
				inParam.PPS =  inPPS;
			}

			SetTLSPSK_OUTPUT outParam = new SetTLSPSK_OUTPUT();
			return Invoke<SetTLSPSK_INPUT, SetTLSPSK_OUTPUT>("SetTLSPSK", inParam, out outParam);
		}

		/// <summary>
		/// This parameter class has no fields, so the audit record request carries no arguments.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetProvisioningAuditRecord_INPUT : CimParams
		{
			public GetProvisioningAuditRecord_INPUT (string ns) : base(ns) {}
		}
		
		/// <summary>
		/// Each getter reads the first value of its field and parses it. A missing field is guarded
		/// by the caller, but malformed text makes the parse throw.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetProvisioningAuditRecord_OUTPUT : CimParams
		{
			public GetProvisioningAuditRecord_OUTPUT () : base(String.Empty) {}

			[CimField(false,false)]
			public virtual byte ProvisioningTLSMode
			{
				get
				{
					// Parsed as a byte with the invariant culture.
					return Byte.Parse(this ["ProvisioningTLSMode"] [0], CultureInfo.InvariantCulture);
				}
			}

			[CimField(false,false)]
			public virtual bool SecureDNS
			{
				get
				{
					// Parsed with Boolean.Parse, so only "true" or "false" text is accepted.
					return Boolean.Parse(this ["SecureDNS"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual bool HostInitiated
			{
				get
				{
					return Boolean.Parse(this ["HostInitiated"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual string ProvServerFQDN
			{
				get
				{
					return GetField("ProvServerFQDN")[0] as string;
				}
			}

			[CimField(false,false)]
			public virtual byte SelectedHashType
			{
				get
				{
					return Byte.Parse(this ["SelectedHashType"] [0], CultureInfo.InvariantCulture);
				}
			}

			[CimField(false,false)]
			public virtual byte[] SelectedHashData
			{
				get
				{
					return Convert.FromBase64String(GetField("SelectedHashData")[0] as string);
				}
			}

			[CimField(false,false)]
			public virtual string[] CaCertificateSerials
			{
				get
				{
					// Returns every stored value of the field rather than only the first, so
					// several serials come back as one array.
					return this ["CaCertificateSerials"];
				}
			}

			[CimField(false,false)]
			public virtual bool AdditionalCaSerialNums
			{
				get
				{
					return Boolean.Parse(this ["AdditionalCaSerialNums"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual bool IsOemDefault
			{
				get
				{
					return Boolean.Parse(this ["IsOemDefault"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual bool IsTimeValid
			{
				get
				{
					return Boolean.Parse(this ["IsTimeValid"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual uint ProvServerIP
			{
				get
				{
					// In this version the server address is parsed as an unsigned 32-bit number.
					// The V2 output keeps the same field as a string.
					return UInt32.Parse(this ["ProvServerIP"] [0], CultureInfo.InvariantCulture);
				}
			}

			[CimField(false,false)]
			public virtual uint TlsStartTime
			{
				get
				{
					// Parsed as an unsigned 32-bit integer with the invariant culture.
					return UInt32.Parse(this ["TlsStartTime"] [0], CultureInfo.InvariantCulture);
				}
			}

		}

		
		/// <summary>
		/// Returns the Invoke code. The twelve out values carry the record fields only when that
		/// code is zero.
		/// </summary>
		public virtual uint GetProvisioningAuditRecord(out byte outProvisioningTLSMode, out bool outSecureDNS, out bool outHostInitiated, out string outProvServerFQDN, out byte outSelectedHashType, out byte[] outSelectedHashData, out string[] outCaCertificateSerials, out bool outAdditionalCaSerialNums, out bool outIsOemDefault, out bool outIsTimeValid, out uint outProvServerIP, out uint outTlsStartTime)
		{
			GetProvisioningAuditRecord_INPUT inParam = new GetProvisioningAuditRecord_INPUT(XmlNamespace);
			GetProvisioningAuditRecord_OUTPUT outParam = new GetProvisioningAuditRecord_OUTPUT();
			uint ret = Invoke<GetProvisioningAuditRecord_INPUT, GetProvisioningAuditRecord_OUTPUT>("GetProvisioningAuditRecord", inParam, out outParam);
			// C# requires every out parameter to be assigned on every path, so all of them get
			// defaults here first. They keep these defaults when the call fails or when a field is
			// absent from the reply.
			outProvisioningTLSMode = 0;
			outSecureDNS = false;
			outHostInitiated = false;
			outProvServerFQDN = null;
			outSelectedHashType = 0;
			outSelectedHashData = null;
			outCaCertificateSerials = null;
			outAdditionalCaSerialNums = false;
			outIsOemDefault = false;
			outIsTimeValid = false;
			outProvServerIP = 0;
			outTlsStartTime = 0;
			// Zero is treated as success. On any other code, no output field is read.
			if (ret == 0)
			{
				// Each copy is guarded by ContainsField because every getter indexes the first
				// value of its field. A reply that omits a field therefore leaves that out value
				// at its default instead of reaching the getter.
				if (outParam.ContainsField("ProvisioningTLSMode"))
				{
					outProvisioningTLSMode = outParam.ProvisioningTLSMode;
				}
				if (outParam.ContainsField("SecureDNS"))
				{
					outSecureDNS = outParam.SecureDNS;
				}
				if (outParam.ContainsField("HostInitiated"))
				{
					outHostInitiated = outParam.HostInitiated;
				}
				if (outParam.ContainsField("ProvServerFQDN"))
				{
					outProvServerFQDN = outParam.ProvServerFQDN;
				}
				if (outParam.ContainsField("SelectedHashType"))
				{
					outSelectedHashType = outParam.SelectedHashType;
				}
				if (outParam.ContainsField("SelectedHashData"))
				{
					outSelectedHashData = outParam.SelectedHashData;
				}
				if (outParam.ContainsField("CaCertificateSerials"))
				{
					// The whole serial array is copied, which can hold any number of entries.
					outCaCertificateSerials = outParam.CaCertificateSerials;
				}
				if (outParam.ContainsField("AdditionalCaSerialNums"))
				{
					outAdditionalCaSerialNums = outParam.AdditionalCaSerialNums;
				}
				if (outParam.ContainsField("IsOemDefault"))
				{
					outIsOemDefault = outParam.IsOemDefault;
				}
				if (outParam.ContainsField("IsTimeValid"))
				{
					outIsTimeValid = outParam.IsTimeValid;
				}
				if (outParam.ContainsField("ProvServerIP"))
				{
					outProvServerIP = outParam.ProvServerIP;
				}
				if (outParam.ContainsField("TlsStartTime"))
				{
					outTlsStartTime = outParam.TlsStartTime;
				}
			}

			return ret;
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetUuid_INPUT : CimParams
		{
			public GetUuid_INPUT (string ns) : base(ns) {}
		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetUuid_OUTPUT : CimParams
		{
			public GetUuid_OUTPUT () : base(String.Empty) {}

			[CimField(false,false)]
			public virtual byte[] UUID
			{
				get
				{
					// Decodes the first UUID value from base64.
					return Convert.FromBase64String(GetField("UUID")[0] as string);
				}
			}

		}

		
		/// <summary>
		/// outUUID stays null unless the call returns zero and the reply contains UUID.
		/// </summary>
		public virtual uint GetUuid(out byte[] outUUID)
		{
			GetUuid_INPUT inParam = new GetUuid_INPUT(XmlNamespace);
			GetUuid_OUTPUT outParam = new GetUuid_OUTPUT();
			uint ret = Invoke<GetUuid_INPUT, GetUuid_OUTPUT>("GetUuid", inParam, out outParam);
			outUUID = null;
			if (ret == 0)
			{
				if (outParam.ContainsField("UUID"))
				{
					outUUID = outParam.UUID;
				}
			}

			return ret;
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetUnprovisionBlockingComponents_INPUT : CimParams
		{
			public GetUnprovisionBlockingComponents_INPUT (string ns) : base(ns) {}
		}
		
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetUnprovisionBlockingComponents_OUTPUT : CimParams
		{
			public GetUnprovisionBlockingComponents_OUTPUT () : base(String.Empty) {}

			/// <summary>
			/// The second CimField argument differs from the other fields in this file. The getter
			/// converts every value, not only the first.
			/// </summary>
			[CimField(false,true)]
			public virtual uint[] Component
			{
				get
				{
					// Each string is parsed with the invariant culture. For example, {"3", "7"}
					// becomes {3, 7}, an empty field becomes an empty array, and any non-numeric
					// entry throws FormatException.
					string[] components = this ["Component"];
					List<uint> resultValue = new List<uint>();
					foreach (string p in components)
					{
						resultValue.Add(UInt32.Parse(p, CultureInfo.InvariantCulture));
					}

					return resultValue.ToArray();
				}
			}

		}

		
		/// <summary>
		/// outComponent stays null on a non-zero code or when Component is missing. An empty array
		/// means the field was present with no values.
		/// </summary>
		public virtual uint GetUnprovisionBlockingComponents(out uint[] outComponent)
		{
			GetUnprovisionBlockingComponents_INPUT inParam = new GetUnprovisionBlockingComponents_INPUT(XmlNamespace);
			GetUnprovisionBlockingComponents_OUTPUT outParam = new GetUnprovisionBlockingComponents_OUTPUT();
			uint ret = Invoke<GetUnprovisionBlockingComponents_INPUT, GetUnprovisionBlockingComponents_OUTPUT>("GetUnprovisionBlockingComponents", inParam, out outParam);
			outComponent = null;
			if (ret == 0)
			{
				if (outParam.ContainsField("Component"))
				{
					outComponent = outParam.Component;
				}
			}

			return ret;
		}

		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetProvisioningAuditRecordV2_INPUT : CimParams
		{
			public GetProvisioningAuditRecordV2_INPUT (string ns) : base(ns) {}
		}
		
		/// <summary>
		/// This output mirrors the first audit record output, except that ProvServerIP is returned
		/// as raw text instead of being parsed as a number.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType = true)]
		[XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_SetupAndConfigurationService", IsNullable = false)]
		class GetProvisioningAuditRecordV2_OUTPUT : CimParams
		{
			public GetProvisioningAuditRecordV2_OUTPUT () : base(String.Empty) {}

			[CimField(false,false)]
			public virtual byte ProvisioningTLSMode
			{
				get
				{
					return Byte.Parse(this ["ProvisioningTLSMode"] [0], CultureInfo.InvariantCulture);
				}
			}

			[CimField(false,false)]
			public virtual bool SecureDNS
			{
				get
				{
					return Boolean.Parse(this ["SecureDNS"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual bool HostInitiated
			{
				get
				{
					return Boolean.Parse(this ["HostInitiated"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual string ProvServerFQDN
			{
				get
				{
					return GetField("ProvServerFQDN")[0] as string;
				}
			}

			[CimField(false,false)]
			public virtual byte SelectedHashType
			{
				get
				{
					return Byte.Parse(this ["SelectedHashType"] [0], CultureInfo.InvariantCulture);
				}
			}

			[CimField(false,false)]
			public virtual byte[] SelectedHashData
			{
				get
				{
					return Convert.FromBase64String(GetField("SelectedHashData")[0] as string);
				}
			}

			[CimField(false,false)]
			public virtual string[] CaCertificateSerials
			{
				get
				{
					return this ["CaCertificateSerials"];
				}
			}

			[CimField(false,false)]
			public virtual bool AdditionalCaSerialNums
			{
				get
				{
					return Boolean.Parse(this ["AdditionalCaSerialNums"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual bool IsOemDefault
			{
				get
				{
					return Boolean.Parse(this ["IsOemDefault"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual bool IsTimeValid
			{
				get
				{
					return Boolean.Parse(this ["IsTimeValid"] [0]);
				}
			}

			[CimField(false,false)]
			public virtual string ProvServerIP
			{
				get
				{
					// Read as the first value with an as-cast, so no numeric parsing happens and a
					// non-string value gives null.
					return GetField("ProvServerIP")[0] as string;
				}
			}

			[CimField(false,false)]
			public virtual uint TlsStartTime
			{
				get
				{
					return UInt32.Parse(this ["TlsStartTime"] [0], CultureInfo.InvariantCulture);
				}
			}

		}

		
		/// <summary>
		/// Has the same shape and behavior as GetProvisioningAuditRecord, except that
		/// outProvServerIP is a string here.
		/// </summary>
		public virtual uint GetProvisioningAuditRecordV2(out byte outProvisioningTLSMode, out bool outSecureDNS, out bool outHostInitiated, out string outProvServerFQDN, out byte outSelectedHashType, out byte[] outSelectedHashData, out string[] outCaCertificateSerials, out bool outAdditionalCaSerialNums, out bool outIsOemDefault, out bool outIsTimeValid, out string outProvServerIP, out uint outTlsStartTime)
		{
			GetProvisioningAuditRecordV2_INPUT inParam = new GetProvisioningAuditRecordV2_INPUT(XmlNamespace);
			GetProvisioningAuditRecordV2_OUTPUT outParam = new GetProvisioningAuditRecordV2_OUTPUT();
			uint ret = Invoke<GetProvisioningAuditRecordV2_INPUT, GetProvisioningAuditRecordV2_OUTPUT>("GetProvisioningAuditRecordV2", inParam, out outParam);
			outProvisioningTLSMode = 0;
			outSecureDNS = false;
			outHostInitiated = false;
			outProvServerFQDN = null;
			outSelectedHashType = 0;
			outSelectedHashData = null;
			outCaCertificateSerials = null;
			outAdditionalCaSerialNums = false;
			outIsOemDefault = false;
			outIsTimeValid = false;
			// The string address defaults to null, whereas the first version defaults it to 0.
			outProvServerIP = null;
			outTlsStartTime = 0;
			// As in the first version, fields are copied only on a zero code, and each copy is
			// guarded by ContainsField.
			if (ret == 0)
			{
				if (outParam.ContainsField("ProvisioningTLSMode"))
				{
					outProvisioningTLSMode = outParam.ProvisioningTLSMode;
				}
				if (outParam.ContainsField("SecureDNS"))
				{
					outSecureDNS = outParam.SecureDNS;
				}
				if (outParam.ContainsField("HostInitiated"))
				{
					outHostInitiated = outParam.HostInitiated;
				}
				if (outParam.ContainsField("ProvServerFQDN"))
				{
					outProvServerFQDN = outParam.ProvServerFQDN;
				}
				if (outParam.ContainsField("SelectedHashType"))
				{
					outSelectedHashType = outParam.SelectedHashType;
				}
				if (outParam.ContainsField("SelectedHashData"))
				{
					outSelectedHashData = outParam.SelectedHashData;
				}
				if (outParam.ContainsField("CaCertificateSerials"))
				{
					outCaCertificateSerials = outParam.CaCertificateSerials;
				}
				if (outParam.ContainsField("AdditionalCaSerialNums"))
				{
					outAdditionalCaSerialNums = outParam.AdditionalCaSerialNums;
				}
				if (outParam.ContainsField("IsOemDefault"))
				{
					outIsOemDefault = outParam.IsOemDefault;
				}
				if (outParam.ContainsField("IsTimeValid"))
				{
					outIsTimeValid = outParam.IsTimeValid;
				}
				if (outParam.ContainsField("ProvServerIP"))
				{
					outProvServerIP = outParam.ProvServerIP;
				}
				if (outParam.ContainsField("TlsStartTime"))
				{
					outTlsStartTime = outParam.TlsStartTime;
				}
			}

			return ret;
		}
		#endregion
		

		#region Enumerate
		
		/// <summary>
		/// Wraps the array or sequence from the generic base Enumerate in a Collection. The cimKeys
		/// argument is passed through to narrow which instances are returned.
		/// </summary>
		public static Collection<AMT_SetupAndConfigurationService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			return new Collection<AMT_SetupAndConfigurationService>(Enumerate<AMT_SetupAndConfigurationService>(client, cimKeys));
		}

		
		/// <summary>
		/// Same as the overload above, but with no key filter.
		/// </summary>
		public static Collection<AMT_SetupAndConfigurationService> Enumerate(IWSManClient client)
		{
			return new Collection<AMT_SetupAndConfigurationService>(Enumerate<AMT_SetupAndConfigurationService>(client));
		}
		#endregion
		

		#region Delete
		
		/// <summary>
		/// Forwards to the generic base Delete with this type as the target.
		/// </summary>
		public static void Delete(IWSManClient client)
		{
			Delete<AMT_SetupAndConfigurationService>(client);
		}
		#endregion
		

		/// <summary>
		/// The new keyword hides the base's nested CimKeys with a type of the same name under this
		/// class. It adds no members of its own.
		/// </summary>
		public new class CimKeys : CIM_CredentialManagementService.CimKeys
		{
            public CimKeys()
            {}
		}
		

	}

}
