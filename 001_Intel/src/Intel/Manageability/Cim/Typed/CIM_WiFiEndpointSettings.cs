/*
 * Gives typed access to the stored settings of a WiFi endpoint: network name, authentication and
 * encryption codes, BSS type, key index, priority, key list and pre-shared key data. The base
 * class keeps all of these as named string fields. Numeric getters read element zero and parse it
 * with the invariant culture, and string getters return element zero as is. Keys passes its whole
 * array through CimTypesUtils, and PSKValue is stored as Base64 text and returned as bytes. Every
 * property has Exist and Remove companions, and the static Enumerate and Delete members forward to
 * CimBase generics.
 */
#pragma warning disable 1591

namespace Intel.Manageability.Cim.Typed
{
	using System;
    using System.Globalization;
	using System.Collections.ObjectModel;
	using System.Xml.Serialization;
	using System.Xml.Schema;
	using Microsoft.Win32;
	using Intel.Manageability;
	using Intel.Manageability.WSManagement;
	using Intel.Manageability.Cim.Typed;

	/// <summary>
	/// Settings for a WiFi LAN endpoint.
	/// </summary>
	[SerializableAttribute()]
	[XmlTypeAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiEndpointSettings")]
	[XmlRootAttribute("CIM_WiFiEndpointSettings", Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiEndpointSettings", IsNullable=false)]
	public class CIM_WiFiEndpointSettings : CIM_SettingData
	{

		public CIM_WiFiEndpointSettings() : base()
		{
		}

		/// <summary>
		/// The cast on null selects the base constructor that takes a client and passes none. The
		/// instance's fields then come only from Deserialize on the given XML.
		/// </summary>
		public CIM_WiFiEndpointSettings(String xml) : base(null as IWSManClient)
		{
			this.Deserialize(xml);
		}

		public CIM_WiFiEndpointSettings(IWSManClient client) : base(client)
		{
		}

		public virtual void RemoveAuthenticationMethod()
		{
			this.RemoveField("AuthenticationMethod");
		}
		public virtual bool AuthenticationMethodExist
		{
			get
			{
				return this.ContainsField("AuthenticationMethod");
			}
		}
		[CimField(false, false)]
        public virtual UInt16 AuthenticationMethod
		{
			get
			{
				// A stored value outside 0 to 65535 throws OverflowException, and non-numeric text
				// throws FormatException. There is no default when the text is bad.
				return UInt16.Parse(this["AuthenticationMethod"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("AuthenticationMethod", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public virtual void RemoveBSSType()
		{
			this.RemoveField("BSSType");
		}
		public virtual bool BSSTypeExist
		{
			get
			{
				return this.ContainsField("BSSType");
			}
		}
		[CimField(false, false)]
        public virtual UInt16 BSSType
		{
			get
			{
				return UInt16.Parse(this["BSSType"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("BSSType", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public virtual void RemoveEncryptionMethod()
		{
			this.RemoveField("EncryptionMethod");
		}
		public virtual bool EncryptionMethodExist
		{
			get
			{
				return this.ContainsField("EncryptionMethod");
			}
		}
		[CimField(false, false)]
        public virtual UInt16 EncryptionMethod
		{
			get
			{
				return UInt16.Parse(this["EncryptionMethod"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("EncryptionMethod", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public virtual void RemoveKeyIndex()
		{
			this.RemoveField("KeyIndex");
		}
		public virtual bool KeyIndexExist
		{
			get
			{
				return this.ContainsField("KeyIndex");
			}
		}
		[CimField(false, false)]
        public virtual Byte KeyIndex
		{
			get
			{
				// KeyIndex is a Byte, so only 0 to 255 parse. A stored "256" throws
				// OverflowException.
				return Byte.Parse(this["KeyIndex"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                // Invariant formatting stores plain digits, so an index of 2 becomes "2".
                this.SetOrAddField("KeyIndex", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public virtual void RemoveKeys()
		{
			this.RemoveField("Keys");
		}
		public virtual bool KeysExist
		{
			get
			{
				return this.ContainsField("Keys");
			}
		}
		[CimField(false, false)]
        public virtual String[] Keys
		{
			get
			{
                // Returns every stored key, not just element zero, converted by CimTypesUtils into
                // a String[].
                return CimTypesUtils.StringArrayToArray<String>(this["Keys"]);
			}
			set
			{
                // The array is passed through ArrayToStringArray before storing, in the same way
                // as the numeric list fields elsewhere.
                String[] Keys_value = CimTypesUtils.ArrayToStringArray<String>(value);
				this.SetOrAddField("Keys", Keys_value);
			}
		}

		public virtual void RemoveOtherAuthenticationMethod()
		{
			this.RemoveField("OtherAuthenticationMethod");
		}
		public virtual bool OtherAuthenticationMethodExist
		{
			get
			{
				return this.ContainsField("OtherAuthenticationMethod");
			}
		}
		[CimField(false, false)]
        public virtual String OtherAuthenticationMethod
		{
			get
			{
				return this.GetField("OtherAuthenticationMethod")[0];
			}
			set
			{
				this.SetOrAddField("OtherAuthenticationMethod", value);
			}
		}

		public virtual void RemoveOtherEncryptionMethod()
		{
			this.RemoveField("OtherEncryptionMethod");
		}
		public virtual bool OtherEncryptionMethodExist
		{
			get
			{
				return this.ContainsField("OtherEncryptionMethod");
			}
		}
		[CimField(false, false)]
        public virtual String OtherEncryptionMethod
		{
			get
			{
				return this.GetField("OtherEncryptionMethod")[0];
			}
			set
			{
				this.SetOrAddField("OtherEncryptionMethod", value);
			}
		}

		public virtual void RemovePSKPassPhrase()
		{
			this.RemoveField("PSKPassPhrase");
		}
		public virtual bool PSKPassPhraseExist
		{
			get
			{
				return this.ContainsField("PSKPassPhrase");
			}
		}
		[CimField(false, false)]
        public virtual String PSKPassPhrase
		{
			get
			{
				// The passphrase is returned exactly as stored in element zero of the field, with
				// no decoding.
				return this.GetField("PSKPassPhrase")[0];
			}
			set
			{
				this.SetOrAddField("PSKPassPhrase", value);
			}
		}

		public virtual void RemovePSKValue()
		{
			this.RemoveField("PSKValue");
		}
		public virtual bool PSKValueExist
		{
			get
			{
				return this.ContainsField("PSKValue");
			}
		}
		[CimField(false, false)]
        public virtual Byte[] PSKValue
		{
			get
			{
				// The field holds Base64 text, which is decoded into the returned bytes, so "AQID"
				// gives {1, 2, 3}. Text that is not valid Base64 throws FormatException.
				return Convert.FromBase64String(this.GetField("PSKValue")[0]);
			}
			set
			{
				// The bytes are Base64-encoded so they can be kept as text, so {1, 2, 3} is stored
				// as "AQID". A null array throws ArgumentNullException before SetOrAddField is
				// called.
				this.SetOrAddField("PSKValue", Convert.ToBase64String(value));
			}
		}

		public virtual void RemovePriority()
		{
			this.RemoveField("Priority");
		}
		public virtual bool PriorityExist
		{
			get
			{
				return this.ContainsField("Priority");
			}
		}
		[CimField(false, false)]
        public virtual Byte Priority
		{
			get
			{
				// Priority is a Byte, so any stored number above 255 throws OverflowException
				// instead of wrapping.
				return Byte.Parse(this["Priority"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("Priority", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public virtual void RemoveSSID()
		{
			this.RemoveField("SSID");
		}
		public virtual bool SSIDExist
		{
			get
			{
				return this.ContainsField("SSID");
			}
		}
		[CimField(false, false)]
        public virtual String SSID
		{
			get
			{
				// The network name is returned unparsed from element zero.
				return this.GetField("SSID")[0];
			}
			set
			{
				this.SetOrAddField("SSID", value);
			}
		}

		public static Collection<CIM_WiFiEndpointSettings> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			// Wraps the instances returned by the generic enumeration in a Collection typed to
			// this class, passing cimKeys on unchanged.
			return new Collection<CIM_WiFiEndpointSettings>(CimBase.Enumerate<CIM_WiFiEndpointSettings>(client, cimKeys));
		}

		public static Collection<CIM_WiFiEndpointSettings> Enumerate(IWSManClient client)
		{
			return new Collection<CIM_WiFiEndpointSettings>(CimBase.Enumerate<CIM_WiFiEndpointSettings>(client));
		}

		public static void Delete(IWSManClient client)
		{
			CimBase.Delete<CIM_WiFiEndpointSettings>(client);
		}

		/// <summary>
		/// Adds no keys, so key handling comes entirely from CIM_SettingData.CimKeys.
		/// </summary>
		public class CimKeys : CIM_SettingData.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
}
#pragma warning restore 1591
