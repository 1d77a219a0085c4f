/*
 * Gives typed access to the capability lists of a wireless endpoint, which the base class keeps as
 * string-array fields. Two lists hold free-text method names and two hold UInt16 method codes.
 * Each getter passes the whole stored array to CimTypesUtils.StringArrayToArray with its element
 * type. Each setter converts its array with ArrayToStringArray before calling SetOrAddField. Every
 * list has Exist and Remove companions, and the static Enumerate and Delete members forward to
 * CimBase generics with this class as the type argument.
 */
#pragma warning disable 1591

namespace Intel.Manageability.Cim.Typed
{
	using System;
	using System.Collections.ObjectModel;
	using System.Xml.Serialization;
	using System.Xml.Schema;
	using Microsoft.Win32;
	using Intel.Manageability;
	using Intel.Manageability.WSManagement;
	using Intel.Manageability.Cim.Typed;

	/// <summary>
	/// Defines the capabilities of a WiFi wireless network Endpoint component.
	/// </summary>
	[SerializableAttribute()]
	[XmlTypeAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiEndpointCapabilities")]
	[XmlRootAttribute("CIM_WiFiEndpointCapabilities", Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiEndpointCapabilities", IsNullable=false)]
	public class CIM_WiFiEndpointCapabilities : CIM_EnabledLogicalElementCapabilities
	{

		public CIM_WiFiEndpointCapabilities() : base()
		{
		}

		/// <summary>
		/// Creates an instance with no client, whose fields come only from Deserialize on the given
		/// XML.
		/// </summary>
		public CIM_WiFiEndpointCapabilities(String xml) : base(null as IWSManClient)
		{
			this.Deserialize(xml);
		}

		public CIM_WiFiEndpointCapabilities(IWSManClient client) : base(client)
		{
		}

		public virtual void RemoveOtherSupportedAuthenticationMethods()
		{
			this.RemoveField("OtherSupportedAuthenticationMethods");
		}
		public virtual bool OtherSupportedAuthenticationMethodsExist
		{
			get
			{
				return this.ContainsField("OtherSupportedAuthenticationMethods");
			}
		}
		[CimField(false, false)]
        public virtual String[] OtherSupportedAuthenticationMethods
		{
			get
			{
                // The whole stored array is passed on, not just element zero, so every listed
                // entry is returned, not only the first.
                return CimTypesUtils.StringArrayToArray<String>(this["OtherSupportedAuthenticationMethods"]);
			}
			set
			{
                // SetOrAddField is given a String[], so the typed array is first converted by
                // CimTypesUtils. The stored form is whatever that conversion produces.
                String[] OtherSupportedAuthenticationMethods_value = CimTypesUtils.ArrayToStringArray<String>(value);
				this.SetOrAddField("OtherSupportedAuthenticationMethods", OtherSupportedAuthenticationMethods_value);
			}
		}

		public virtual void RemoveOtherSupportedEncryptionMethods()
		{
			this.RemoveField("OtherSupportedEncryptionMethods");
		}
		public virtual bool OtherSupportedEncryptionMethodsExist
		{
			get
			{
				return this.ContainsField("OtherSupportedEncryptionMethods");
			}
		}
		[CimField(false, false)]
        public virtual String[] OtherSupportedEncryptionMethods
		{
			get
			{
                return CimTypesUtils.StringArrayToArray<String>(this["OtherSupportedEncryptionMethods"]);
			}
			set
			{
                String[] OtherSupportedEncryptionMethods_value = CimTypesUtils.ArrayToStringArray<String>(value);
				this.SetOrAddField("OtherSupportedEncryptionMethods", OtherSupportedEncryptionMethods_value);
			}
		}

		public virtual void RemoveSupportedAuthenticationMethods()
		{
			this.RemoveField("SupportedAuthenticationMethods");
		}
		public virtual bool SupportedAuthenticationMethodsExist
		{
			get
			{
				return this.ContainsField("SupportedAuthenticationMethods");
			}
		}
		[CimField(false, false)]
        public virtual UInt16[] SupportedAuthenticationMethods
		{
			get
			{
                // The codes come back as UInt16 values. Turning each stored string into a number
                // is done by StringArrayToArray with UInt16 as the element type.
                return CimTypesUtils.StringArrayToArray<UInt16>(this["SupportedAuthenticationMethods"]);
			}
			set
			{
                // Numeric codes are converted to strings before they are stored, because the field
                // store is written with a String[] here as for the text lists.
                String[] SupportedAuthenticationMethods_value = CimTypesUtils.ArrayToStringArray<UInt16>(value);
				this.SetOrAddField("SupportedAuthenticationMethods", SupportedAuthenticationMethods_value);
			}
		}

		public virtual void RemoveSupportedEncryptionMethods()
		{
			this.RemoveField("SupportedEncryptionMethods");
		}
		public virtual bool SupportedEncryptionMethodsExist
		{
			get
			{
				return this.ContainsField("SupportedEncryptionMethods");
			}
		}
		[CimField(false, false)]
        public virtual UInt16[] SupportedEncryptionMethods
		{
			get
			{
                return CimTypesUtils.StringArrayToArray<UInt16>(this["SupportedEncryptionMethods"]);
			}
			set
			{
                String[] SupportedEncryptionMethods_value = CimTypesUtils.ArrayToStringArray<UInt16>(value);
				this.SetOrAddField("SupportedEncryptionMethods", SupportedEncryptionMethods_value);
			}
		}

		public static Collection<CIM_WiFiEndpointCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			// Wraps the instances returned by the generic enumeration in a Collection typed to
			// this class, passing cimKeys on unchanged.
			return new Collection<CIM_WiFiEndpointCapabilities>(CimBase.Enumerate<CIM_WiFiEndpointCapabilities>(client, cimKeys));
		}

		public static Collection<CIM_WiFiEndpointCapabilities> Enumerate(IWSManClient client)
		{
			return new Collection<CIM_WiFiEndpointCapabilities>(CimBase.Enumerate<CIM_WiFiEndpointCapabilities>(client));
		}

		/// <summary>
		/// Forwards to the generic delete with this class as the type argument.
		/// </summary>
		public static void Delete(IWSManClient client)
		{
			CimBase.Delete<CIM_WiFiEndpointCapabilities>(client);
		}

		/// <summary>
		/// Adds no keys, so key handling comes entirely from
		/// CIM_EnabledLogicalElementCapabilities.CimKeys.
		/// </summary>
		public class CimKeys : CIM_EnabledLogicalElementCapabilities.CimKeys
		{
			public CimKeys() : base()
			{
			}

		}
	}
}
#pragma warning restore 1591
