/*
 * Gives typed access to a wireless endpoint's CIM properties, which the base class keeps as named
 * string fields. Each getter reads element zero of its field: numeric and Boolean values are
 * parsed, with numeric ones using the invariant culture, and string values are returned as they
 * are. Each setter formats the value back to a string and calls SetOrAddField. Every property has
 * an Exist check and a Remove method, so a caller can test for a field before reading it. The
 * static Enumerate and Delete members forward to generic CimBase helpers with this class as the
 * type argument.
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
	/// Exposes wireless endpoint capabilities, status, and settings information.
	/// </summary>
	[SerializableAttribute()]
	[XmlTypeAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiEndpoint")]
	[XmlRootAttribute("CIM_WiFiEndpoint", Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiEndpoint", IsNullable=false)]
	public class CIM_WiFiEndpoint : CIM_LANEndpoint
	{

		public CIM_WiFiEndpoint() : base()
		{
		}

		/// <summary>
		/// The cast on null selects the base constructor that takes a client and passes none, so
		/// this instance has no client and gets its field values only from Deserialize on the given
		/// XML.
		/// </summary>
		public CIM_WiFiEndpoint(String xml) : base(null as IWSManClient)
		{
			this.Deserialize(xml);
		}

		public CIM_WiFiEndpoint(IWSManClient client) : base(client)
		{
		}

		public virtual void RemoveAccessPointAddress()
		{
			this.RemoveField("AccessPointAddress");
		}
		public virtual bool AccessPointAddressExist
		{
			get
			{
				return this.ContainsField("AccessPointAddress");
			}
		}
		[CimField(false, false)]
        public virtual String AccessPointAddress
		{
			get
			{
				// Only the first stored value is returned, and there is no ContainsField check
				// first, so callers should test AccessPointAddressExist when the field may be
				// absent.
				return this.GetField("AccessPointAddress")[0];
			}
			set
			{
				this.SetOrAddField("AccessPointAddress", value);
			}
		}

		public virtual void RemoveAssociated()
		{
			this.RemoveField("Associated");
		}
		public virtual bool AssociatedExist
		{
			get
			{
				return this.ContainsField("Associated");
			}
		}
		[CimField(false, false)]
        public virtual Boolean Associated
		{
			get
			{
				// Boolean.Parse ignores case and surrounding whitespace, so stored "true" and
				// "True" both read as true. Any other text throws FormatException.
				return Boolean.Parse(this["Associated"][0]);
			}
			set
			{
				// The text is lowercased with the invariant culture, so true is stored as "true"
				// rather than the "True" that Boolean.ToString returns. The getter reads either
				// form.
				this.SetOrAddField("Associated", value.ToString().ToLower(CultureInfo.InvariantCulture));
			}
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
				// Parsing with the invariant culture reads the digits the same way under any
				// machine locale. A stored value above 65535, such as "70000", throws
				// OverflowException, and non-numeric text throws FormatException.
				return UInt16.Parse(this["AuthenticationMethod"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                // Invariant formatting writes plain digits, so 4 is stored as "4", and the
                // getter's invariant parse reads it back unchanged.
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

		public virtual void RemoveIEEE8021xAuthenticationProtocol()
		{
			this.RemoveField("IEEE8021xAuthenticationProtocol");
		}
		public virtual bool IEEE8021xAuthenticationProtocolExist
		{
			get
			{
				return this.ContainsField("IEEE8021xAuthenticationProtocol");
			}
		}
		[CimField(false, false)]
        public virtual UInt16 IEEE8021xAuthenticationProtocol
		{
			get
			{
				return UInt16.Parse(this["IEEE8021xAuthenticationProtocol"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("IEEE8021xAuthenticationProtocol", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// LANID and ProtocolIFType override members of CIM_LANEndpoint instead of adding new ones.
		/// They use the same field names, so code that holds a base-typed reference still reaches
		/// these implementations.
		/// </summary>
		public override void RemoveLANID()
		{
			this.RemoveField("LANID");
		}
		public override bool LANIDExist
		{
			get
			{
				return this.ContainsField("LANID");
			}
		}
		/// <summary>
		/// The override redeclares the property on this type with its own CimField attribute. It
		/// still reads and writes the same "LANID" field.
		/// </summary>
		[CimField(false, false)]
        public override String LANID
		{
			get
			{
				return this.GetField("LANID")[0];
			}
			set
			{
				this.SetOrAddField("LANID", value);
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

		public override void RemoveProtocolIFType()
		{
			this.RemoveField("ProtocolIFType");
		}
		public override bool ProtocolIFTypeExist
		{
			get
			{
				return this.ContainsField("ProtocolIFType");
			}
		}
		[CimField(false, false)]
        public override UInt16 ProtocolIFType
		{
			get
			{
				// This getter works like the other UInt16 getters: it parses element zero with the
				// invariant culture and throws when the text is not a number from 0 to 65535.
				return UInt16.Parse(this["ProtocolIFType"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("ProtocolIFType", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public static Collection<CIM_WiFiEndpoint> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			// Wraps the instances from the generic enumeration in a Collection typed to this
			// class. The cimKeys argument is passed on unchanged.
			return new Collection<CIM_WiFiEndpoint>(CimBase.Enumerate<CIM_WiFiEndpoint>(client, cimKeys));
		}

		public static Collection<CIM_WiFiEndpoint> Enumerate(IWSManClient client)
		{
			// Same as the overload above, but without keys. The selection of instances is left
			// entirely to CimBase.Enumerate.
			return new Collection<CIM_WiFiEndpoint>(CimBase.Enumerate<CIM_WiFiEndpoint>(client));
		}

		public static void Delete(IWSManClient client)
		{
			// Forwards to the generic delete with this class as the type argument. Which instances
			// are removed is decided there.
			CimBase.Delete<CIM_WiFiEndpoint>(client);
		}
		/// <summary>
		/// Declares no keys of its own, so key handling for this class comes entirely from
		/// CIM_LANEndpoint.CimKeys.
		/// </summary>
		public class CimKeys : CIM_LANEndpoint.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
}
#pragma warning restore 1591
