/*
 * Typed wrapper for a WS-Management CIM service class that configures a WiFi port. Four optional
 * properties are stored as text in the inherited field model and converted to and from typed
 * values on each read or write. Each of the four methods wraps its arguments in a private nested
 * _INPUT object, sends it through the inherited Invoke under the method name, and reads any
 * returned references from the matching _OUTPUT object. The xml constructor fills the field model
 * from serialized text with a null client, while the client constructor binds the instance to a
 * connection. The static Enumerate and Delete methods forward to the generic CimBase helpers with
 * this type as the type argument.
 */
using System;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	///CIM class AMT_WiFiPortConfigurationService
	///<p>Section/Subsection: 7.37</p>
	///</summary>
	[Serializable]
	[XmlType( Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService" )]
	[XmlRoot("AMT_WiFiPortConfigurationService", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
	public class AMT_WiFiPortConfigurationService : CIM_NetworkPortConfigurationService
	{
		public AMT_WiFiPortConfigurationService() : base()
		{
		}

		/// <summary>
		/// Passes a null client to the base, so an instance built this way carries only the fields
		/// parsed from the xml text.
		/// </summary>
		public AMT_WiFiPortConfigurationService( String xml ) : base( (IWSManClient)null )
		{
			this.Deserialize(xml);
		}

		/// <summary>
		/// Binds the instance to the given client, which the base receives at construction.
		/// </summary>
		public AMT_WiFiPortConfigurationService( IWSManClient client ) : base( client )
		{
		}

		///<summary>
		///Removes the field LastConnectedSsidUnderMeControl.
		///<p>The SSID to be connected when under ME control.</p>
		///</summary>
		public virtual void RemoveLastConnectedSsidUnderMeControl()
		{
			RemoveField("LastConnectedSsidUnderMeControl");
		}

		/// <summary>
		/// Idicates if the field 'LastConnectedSsidUnderMeControl' exists in the datamodel
		///The SSID to be connected when under ME control.
		/// </summary>
		public virtual bool LastConnectedSsidUnderMeControlExist
		{
			get
			{
				return ContainsField("LastConnectedSsidUnderMeControl");
			}
		}

		[CimField (false, false)]
		public virtual string LastConnectedSsidUnderMeControl
		{
			get
			{
				// Returns the first entry of the field's string array as is, with no parsing,
				// because the property is itself a string.
				return GetField("LastConnectedSsidUnderMeControl")[0];
			}
			set
			{
				// Uses the same field name literal as the matching Remove method and Exist
				// property, so all three act on one field only while the literals stay identical.
				SetOrAddField("LastConnectedSsidUnderMeControl", value);
			}
		}

		///<summary>
		///Removes the field NoHostCsmeSoftwarePolicy.
		///<p>Define wifi profile configuration policy for when CSME ME configured. 1 - DO_NOT_ALLOW_ANY_PROFILE_CONFIG, 2- DO_NOT_ALLOW_PROFILE_EDIT, 3- ALLOW_PROFILE_CREATE, 4- ALLOW_OVER_WIRED_LAN_ONLY, 5 - DENY_WIFI_PROFILE_CONFIG</p>
		///</summary>
		public virtual void RemoveNoHostCsmeSoftwarePolicy()
		{
			RemoveField("NoHostCsmeSoftwarePolicy");
		}

		/// <summary>
		/// Idicates if the field 'NoHostCsmeSoftwarePolicy' exists in the datamodel
		///Define wifi profile configuration policy for when CSME ME configured. 1 - DO_NOT_ALLOW_ANY_PROFILE_CONFIG, 2- DO_NOT_ALLOW_PROFILE_EDIT, 3- ALLOW_PROFILE_CREATE, 4- ALLOW_OVER_WIRED_LAN_ONLY, 5 - DENY_WIFI_PROFILE_CONFIG
		/// </summary>
		public virtual bool NoHostCsmeSoftwarePolicyExist
		{
			get
			{
				return ContainsField("NoHostCsmeSoftwarePolicy");
			}
		}

		[CimField (false, false)]
		public virtual UInt32 NoHostCsmeSoftwarePolicy
		{
			get
			{
				// Reads the stored text through the indexer and parses its first entry with the
				// invariant culture, so "3" yields 3; text that is not an unsigned integer within
				// UInt32 range makes UInt32.Parse throw a FormatException or an OverflowException.
				string[] __array = this["NoHostCsmeSoftwarePolicy"];
				return UInt32.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				// Writes the number as invariant-culture text, so the getter's invariant parse
				// reads back exactly the same value; for example, 4 is stored as "4".
				SetOrAddField("NoHostCsmeSoftwarePolicy", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field UEFIWiFiProfileShareEnabled.
		///<p>Specifying whether the UEFI WiFi profile stored in AMT is shared in the latest Add/Update WiFiSettings command on the OS. If this value has been true once, any further profiles would be shared with the EFI stack</p>
		///</summary>
		public virtual void RemoveUEFIWiFiProfileShareEnabled()
		{
			RemoveField("UEFIWiFiProfileShareEnabled");
		}

		/// <summary>
		/// Idicates if the field 'UEFIWiFiProfileShareEnabled' exists in the datamodel
		///Specifying whether the UEFI WiFi profile stored in AMT is shared in the latest Add/Update WiFiSettings command on the OS. If this value has been true once, any further profiles would be shared with the EFI stack
		/// </summary>
		public virtual bool UEFIWiFiProfileShareEnabledExist
		{
			get
			{
				return ContainsField("UEFIWiFiProfileShareEnabled");
			}
		}

		[CimField (false, false)]
		public virtual bool UEFIWiFiProfileShareEnabled
		{
			get
			{
				// bool.Parse ignores case and surrounding whitespace, so it accepts the lowercase
				// text written by the setter as well as "True"; any other text, such as "1",
				// throws a FormatException.
				string[] __array = this["UEFIWiFiProfileShareEnabled"];
				return bool.Parse(__array[0]);
			}
			set
			{
				// bool.ToString gives "True" or "False"; lowering it with the invariant culture
				// stores "true" or "false", the lowercase form of an XML boolean.
				SetOrAddField("UEFIWiFiProfileShareEnabled", value.ToString().ToLower(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field localProfileSynchronizationEnabled.
		///<p>State machine for profile synchronization</p>
		///</summary>
		public virtual void RemovelocalProfileSynchronizationEnabled()
		{
			RemoveField("localProfileSynchronizationEnabled");
		}

		/// <summary>
		/// Idicates if the field 'localProfileSynchronizationEnabled' exists in the datamodel
		///State machine for profile synchronization
		/// </summary>
		public virtual bool localProfileSynchronizationEnabledExist
		{
			get
			{
				return ContainsField("localProfileSynchronizationEnabled");
			}
		}

		[CimField (false, false)]
		public virtual UInt32 localProfileSynchronizationEnabled
		{
			get
			{
				string[] __array = this["localProfileSynchronizationEnabled"];
				// Same invariant parse as NoHostCsmeSoftwarePolicy, so an empty, negative or
				// out-of-range stored value throws rather than returning 0.
				return UInt32.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				// Invariant formatting keeps the round trip through the getter exact.
				SetOrAddField("localProfileSynchronizationEnabled", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///<p>Method AddWiFiSettings</p>
		///</summary>
		public virtual UInt32 AddWiFiSettings( CimReference inWiFiEndpoint, CIM_WiFiEndpointSettings inWiFiEndpointSettingsInput, CIM_IEEE8021xSettings inIEEE8021xSettingsInput, CimReference inClientCredential, CimReference inCACredential, out CimReference outWiFiEndpointSettings, out CimReference outIEEE8021xSettings )
		{
			// The request takes this instance's XmlNamespace, so it is serialized under the same
			// schema namespace as the class.
			AMT_WiFiPortConfigurationService.AddWiFiSettings_INPUT input = new AMT_WiFiPortConfigurationService.AddWiFiSettings_INPUT(this.XmlNamespace);
			// Each argument is copied only when it is non-null. A null argument leaves its field
			// out of the request, because passing it to the setter would call Serialize or
			// SerializeInner on null and throw a NullReferenceException.
			if( inWiFiEndpoint != null)
			{
				input.WiFiEndpoint = inWiFiEndpoint;
			}

			if( inWiFiEndpointSettingsInput != null)
			{
				input.WiFiEndpointSettingsInput = inWiFiEndpointSettingsInput;
			}

			if( inIEEE8021xSettingsInput != null)
			{
				input.IEEE8021xSettingsInput = inIEEE8021xSettingsInput;
			}

			if( inClientCredential != null)
			{
				input.ClientCredential = inClientCredential;
			}

			if( inCACredential != null)
			{
				input.CACredential = inCACredential;
			}

			AMT_WiFiPortConfigurationService.AddWiFiSettings_OUTPUT output = new AMT_WiFiPortConfigurationService.AddWiFiSettings_OUTPUT();
			// Invoke sends the named method with the populated input and fills output through its
			// out parameter; its UInt32 result is returned to the caller unchanged, whatever its
			// value.
			UInt32 retVal = this.Invoke<AMT_WiFiPortConfigurationService.AddWiFiSettings_INPUT,AMT_WiFiPortConfigurationService.AddWiFiSettings_OUTPUT>("AddWiFiSettings", input, out output );
			// Both out references are set to null first, because C# requires out parameters to be
			// assigned on every path, including a nonzero result.
			outWiFiEndpointSettings = null;
			outIEEE8021xSettings = null;
			// Output is read only when the result is 0. For any other value, the caller gets the
			// code together with two null references.
			if (retVal== 0) 
			{
				// ContainsField guards each getter, so a reply that omits a reference leaves that
				// out value null instead of reading a field that is not there.
				if( output.ContainsField("WiFiEndpointSettings"))
				{
					outWiFiEndpointSettings = output.WiFiEndpointSettings;
				}
		
				if( output.ContainsField("IEEE8021xSettings"))
				{
					outIEEE8021xSettings = output.IEEE8021xSettings;
				}
		
			}
			return retVal;
		}

		///<summary>
		///<p>Method UpdateWiFiSettings</p>
		///</summary>
		public virtual UInt32 UpdateWiFiSettings( CimReference inWiFiEndpointSettings, CIM_WiFiEndpointSettings inWiFiEndpointSettingsInput, CIM_IEEE8021xSettings inIEEE8021xSettingsInput, CimReference inClientCredential, CimReference inCACredential, out CimReference outIEEE8021xSettings )
		{
			// Mirrors AddWiFiSettings, except that the first argument names the existing settings
			// to change and only the IEEE 802.1x reference comes back.
			AMT_WiFiPortConfigurationService.UpdateWiFiSettings_INPUT input = new AMT_WiFiPortConfigurationService.UpdateWiFiSettings_INPUT(this.XmlNamespace);
			if( inWiFiEndpointSettings != null)
			{
				input.WiFiEndpointSettings = inWiFiEndpointSettings;
			}

			if( inWiFiEndpointSettingsInput != null)
			{
				input.WiFiEndpointSettingsInput = inWiFiEndpointSettingsInput;
			}

			if( inIEEE8021xSettingsInput != null)
			{
				input.IEEE8021xSettingsInput = inIEEE8021xSettingsInput;
			}

			if( inClientCredential != null)
			{
				input.ClientCredential = inClientCredential;
			}

			if( inCACredential != null)
			{
				input.CACredential = inCACredential;
			}

			AMT_WiFiPortConfigurationService.UpdateWiFiSettings_OUTPUT output = new AMT_WiFiPortConfigurationService.UpdateWiFiSettings_OUTPUT();
			UInt32 retVal = this.Invoke<AMT_WiFiPortConfigurationService.UpdateWiFiSettings_INPUT,AMT_WiFiPortConfigurationService.UpdateWiFiSettings_OUTPUT>("UpdateWiFiSettings", input, out output );
			// Assigned before the result check so the out parameter is set even when Invoke
			// returns a nonzero code.
			outIEEE8021xSettings = null;
			if (retVal== 0) 
			{
				if( output.ContainsField("IEEE8021xSettings"))
				{
					outIEEE8021xSettings = output.IEEE8021xSettings;
				}
		
			}
			return retVal;
		}

		///<summary>
		///<p>Method DeleteAllITProfiles</p>
		///</summary>
		public virtual UInt32 DeleteAllITProfiles()
		{
			// The request carries only the namespace, and Invoke's result is returned directly
			// because the output type has no fields to read.
			AMT_WiFiPortConfigurationService.DeleteAllITProfiles_INPUT input = new AMT_WiFiPortConfigurationService.DeleteAllITProfiles_INPUT(this.XmlNamespace);
			AMT_WiFiPortConfigurationService.DeleteAllITProfiles_OUTPUT output = new AMT_WiFiPortConfigurationService.DeleteAllITProfiles_OUTPUT();
			return this.Invoke<AMT_WiFiPortConfigurationService.DeleteAllITProfiles_INPUT,AMT_WiFiPortConfigurationService.DeleteAllITProfiles_OUTPUT>("DeleteAllITProfiles", input, out output );
		}

		///<summary>
		///<p>Method DeleteAllUserProfiles</p>
		///</summary>
		public virtual UInt32 DeleteAllUserProfiles()
		{
			// Same pattern as DeleteAllITProfiles: no arguments, and Invoke's code is passed
			// straight back.
			AMT_WiFiPortConfigurationService.DeleteAllUserProfiles_INPUT input = new AMT_WiFiPortConfigurationService.DeleteAllUserProfiles_INPUT(this.XmlNamespace);
			AMT_WiFiPortConfigurationService.DeleteAllUserProfiles_OUTPUT output = new AMT_WiFiPortConfigurationService.DeleteAllUserProfiles_OUTPUT();
			return this.Invoke<AMT_WiFiPortConfigurationService.DeleteAllUserProfiles_INPUT,AMT_WiFiPortConfigurationService.DeleteAllUserProfiles_OUTPUT>("DeleteAllUserProfiles", input, out output );
		}

		/// <summary>
		/// Declared with new to hide the inherited Enumerate so callers get a collection typed to
		/// this class; cimKeys is passed through to CimBase.Enumerate unchanged.
		/// </summary>
		public static new Collection<AMT_WiFiPortConfigurationService> Enumerate( IWSManClient client, CimBase.CimKeys cimKeys )
		{
			return new Collection<AMT_WiFiPortConfigurationService>(CimBase.Enumerate<AMT_WiFiPortConfigurationService>( client, cimKeys ));
		}

		public static new Collection<AMT_WiFiPortConfigurationService> Enumerate( IWSManClient client )
		{
			return new Collection<AMT_WiFiPortConfigurationService>(CimBase.Enumerate<AMT_WiFiPortConfigurationService>( client ));
		}

		/// <summary>
		/// Forwards to the generic CimBase.Delete with this class as the type argument and the
		/// caller's client.
		/// </summary>
		public static void Delete( IWSManClient client )
		{
			CimBase.Delete<AMT_WiFiPortConfigurationService>( client );
		}


		/// <summary>
		/// Private request body for AddWiFiSettings. Its properties are write-only, and each one
		/// serializes its value into a field of the same name, so a request contains only the
		/// parameters that were set.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("AddWiFiSettings_INPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class AddWiFiSettings_INPUT : CimParams
		{
			public AddWiFiSettings_INPUT( String ns ) : base( ns )
			{
			}

			[CimField (false, false)]
			public virtual CimReference WiFiEndpoint
			{
				set
				{
					// Reference parameters are stored through Serialize(false), whereas the Filter
					// and Handler key setters in CIM_AbstractIndicationSubscription.CimKeys pass
					// true.
					SetOrAddField("WiFiEndpoint", value.Serialize(false));
				}
			}

			/// <summary>
			/// Among the parameters of both input classes, only WiFiEndpointSettingsInput sets the
			/// second CimField flag to true.
			/// </summary>
			[CimField (false, true)]
			public virtual CIM_WiFiEndpointSettings WiFiEndpointSettingsInput
			{
				set
				{
					// Settings objects are stored through SerializeInner, not Serialize as
					// reference parameters are.
					SetOrAddField("WiFiEndpointSettingsInput", value.SerializeInner());
				}
			}

			[CimField (false, false)]
			public virtual CIM_IEEE8021xSettings IEEE8021xSettingsInput
			{
				set
				{
					SetOrAddField("IEEE8021xSettingsInput", value.SerializeInner());
				}
			}

			[CimField (false, false)]
			public virtual CimReference ClientCredential
			{
				set
				{
					SetOrAddField("ClientCredential", value.Serialize(false));
				}
			}

			[CimField (false, false)]
			public virtual CimReference CACredential
			{
				set
				{
					SetOrAddField("CACredential", value.Serialize(false));
				}
			}
		}


		/// <summary>
		/// Private reply body whose getters rebuild CimReference values from the inner XML stored
		/// under each field.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("AddWiFiSettings_OUTPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class AddWiFiSettings_OUTPUT : CimParams
		{
			/// <summary>
			/// Reply objects pass an empty namespace to the base, unlike input objects, which take
			/// the instance's XmlNamespace.
			/// </summary>
			public AddWiFiSettings_OUTPUT() : base("")
			{
			}

			[CimField (false, false)]
			public virtual CimReference WiFiEndpointSettings
			{
				get
				{
					// Reads the first entry of the field, so callers must check ContainsField
					// first, as AddWiFiSettings does.
					String innerXml = GetField("WiFiEndpointSettings")[0];
					// The reference is named after the field and tagged with this class's schema
					// namespace literal rather than with any instance namespace.
					return new CimReference("WiFiEndpointSettings", "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService", innerXml);
				}
			}

			[CimField (false, false)]
			public virtual CimReference IEEE8021xSettings
			{
				get
				{
					String innerXml = GetField("IEEE8021xSettings")[0];
					return new CimReference("IEEE8021xSettings", "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService", innerXml);
				}
			}
		}


		/// <summary>
		/// Same shape as AddWiFiSettings_INPUT, except that the first reference identifies existing
		/// settings instead of an endpoint.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("UpdateWiFiSettings_INPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class UpdateWiFiSettings_INPUT : CimParams
		{
			public UpdateWiFiSettings_INPUT( String ns ) : base( ns )
			{
			}

			[CimField (false, false)]
			public virtual CimReference WiFiEndpointSettings
			{
				set
				{
					SetOrAddField("WiFiEndpointSettings", value.Serialize(false));
				}
			}

			[CimField (false, true)]
			public virtual CIM_WiFiEndpointSettings WiFiEndpointSettingsInput
			{
				set
				{
					SetOrAddField("WiFiEndpointSettingsInput", value.SerializeInner());
				}
			}

			[CimField (false, false)]
			public virtual CIM_IEEE8021xSettings IEEE8021xSettingsInput
			{
				set
				{
					SetOrAddField("IEEE8021xSettingsInput", value.SerializeInner());
				}
			}

			[CimField (false, false)]
			public virtual CimReference ClientCredential
			{
				set
				{
					SetOrAddField("ClientCredential", value.Serialize(false));
				}
			}

			[CimField (false, false)]
			public virtual CimReference CACredential
			{
				set
				{
					SetOrAddField("CACredential", value.Serialize(false));
				}
			}
		}


		/// <summary>
		/// Holds only the IEEE 802.1x reference, because UpdateWiFiSettings returns no
		/// endpoint-settings reference.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("UpdateWiFiSettings_OUTPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class UpdateWiFiSettings_OUTPUT : CimParams
		{
			public UpdateWiFiSettings_OUTPUT() : base("")
			{
			}

			[CimField (false, false)]
			public virtual CimReference IEEE8021xSettings
			{
				get
				{
					// As in the add reply, this indexes entry 0 directly, so it relies on the
					// ContainsField check in UpdateWiFiSettings.
					String innerXml = GetField("IEEE8021xSettings")[0];
					return new CimReference("IEEE8021xSettings", "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService", innerXml);
				}
			}
		}


		/// <summary>
		/// The delete-all methods take no parameters, so their input and output classes hold
		/// nothing beyond the namespace given to the base.
		/// </summary>
		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("DeleteAllITProfiles_INPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class DeleteAllITProfiles_INPUT : CimParams
		{
			public DeleteAllITProfiles_INPUT( String ns ) : base( ns )
			{
			}
		}


		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("DeleteAllITProfiles_OUTPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class DeleteAllITProfiles_OUTPUT : CimParams
		{
			public DeleteAllITProfiles_OUTPUT() : base("")
			{
			}
		}


		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("DeleteAllUserProfiles_INPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class DeleteAllUserProfiles_INPUT : CimParams
		{
			public DeleteAllUserProfiles_INPUT( String ns ) : base( ns )
			{
			}
		}


		[Serializable]
		[XmlType(AnonymousType=true)]
		[XmlRoot("DeleteAllUserProfiles_OUTPUT", IsNullable=false, Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_WiFiPortConfigurationService")]
		private class DeleteAllUserProfiles_OUTPUT : CimParams
		{
			public DeleteAllUserProfiles_OUTPUT() : base("")
			{
			}
		}


		/// <summary>
		/// Redeclared with new so this class exposes its own key type; it adds no keys to those it
		/// inherits.
		/// </summary>
		new public class CimKeys : CIM_NetworkPortConfigurationService.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
}
