/*
 * Gives typed access to the speed, address and port-type fields of a WiFi port. Each property
 * overrides the same-named member of CIM_NetworkPort, so base-typed references reach these
 * implementations. Speeds are UInt64 and PortType is UInt16, all parsed and formatted with the
 * invariant culture. PermanentAddress is a single string, while NetworkAddresses is an array
 * converted through CimTypesUtils. Every property pairs with an Exist check and a Remove method,
 * and the static Enumerate and Delete members forward to CimBase generics with this class as the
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
	/// A LAN port using Wi-Fi technology.
	/// </summary>
	[SerializableAttribute()]
	[XmlTypeAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiPort")]
	[XmlRootAttribute("CIM_WiFiPort", Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiPort", IsNullable=false)]
	public class CIM_WiFiPort : CIM_NetworkPort
	{

		public CIM_WiFiPort() : base()
		{
		}

		public CIM_WiFiPort(String xml) : base(null as IWSManClient)
		{
			this.Deserialize(xml);
		}

		public CIM_WiFiPort(IWSManClient client) : base(client)
		{
		}

		public override void RemoveMaxSpeed()
		{
			this.RemoveField("MaxSpeed");
		}
		public override bool MaxSpeedExist
		{
			get
			{
				return this.ContainsField("MaxSpeed");
			}
		}
		[CimField(false, false)]
        public override UInt64 MaxSpeed
		{
			get
			{
				// UInt64 covers the full unsigned 64-bit range, so speeds beyond the UInt32 range,
				// such as "5000000000", still parse. Negative text throws OverflowException.
				return UInt64.Parse(this["MaxSpeed"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("MaxSpeed", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public override void RemoveNetworkAddresses()
		{
			this.RemoveField("NetworkAddresses");
		}
		public override bool NetworkAddressesExist
		{
			get
			{
				return this.ContainsField("NetworkAddresses");
			}
		}
		[CimField(false, false)]
        public override String[] NetworkAddresses
		{
			get
			{
                // Returns all stored addresses, not only element zero, as converted by
                // CimTypesUtils.
                return CimTypesUtils.StringArrayToArray<String>(this["NetworkAddresses"]);
			}
			set
			{
                String[] NetworkAddresses_value = CimTypesUtils.ArrayToStringArray<String>(value);
				this.SetOrAddField("NetworkAddresses", NetworkAddresses_value);
			}
		}

		public override void RemovePermanentAddress()
		{
			this.RemoveField("PermanentAddress");
		}
		public override bool PermanentAddressExist
		{
			get
			{
				return this.ContainsField("PermanentAddress");
			}
		}
		[CimField(false, false)]
        public override String PermanentAddress
		{
			get
			{
				// The address is returned unparsed from element zero of the field.
				return this.GetField("PermanentAddress")[0];
			}
			set
			{
				this.SetOrAddField("PermanentAddress", value);
			}
		}

		public override void RemovePortType()
		{
			this.RemoveField("PortType");
		}
		public override bool PortTypeExist
		{
			get
			{
				return this.ContainsField("PortType");
			}
		}
		[CimField(false, false)]
        public override UInt16 PortType
		{
			get
			{
				// A stored value above 65535 throws OverflowException rather than being truncated.
				return UInt16.Parse(this["PortType"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("PortType", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public override void RemoveSpeed()
		{
			this.RemoveField("Speed");
		}
		public override bool SpeedExist
		{
			get
			{
				return this.ContainsField("Speed");
			}
		}
		[CimField(false, false)]
        public override UInt64 Speed
		{
			get
			{
				return UInt64.Parse(this["Speed"][0], CultureInfo.InvariantCulture);
			}
			set
			{
                this.SetOrAddField("Speed", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public static Collection<CIM_WiFiPort> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			// Wraps the instances returned by the generic enumeration in a Collection typed to
			// this class, passing cimKeys on unchanged.
			return new Collection<CIM_WiFiPort>(CimBase.Enumerate<CIM_WiFiPort>(client, cimKeys));
		}

		public static Collection<CIM_WiFiPort> Enumerate(IWSManClient client)
		{
			return new Collection<CIM_WiFiPort>(CimBase.Enumerate<CIM_WiFiPort>(client));
		}

		public static void Delete(IWSManClient client)
		{
			CimBase.Delete<CIM_WiFiPort>(client);
		}
		/// <summary>
		/// Adds no keys, so key handling comes entirely from CIM_NetworkPort.CimKeys.
		/// </summary>
		public class CimKeys : CIM_NetworkPort.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
}
#pragma warning restore 1591
