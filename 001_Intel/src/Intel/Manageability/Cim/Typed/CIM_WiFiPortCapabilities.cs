/*
 * Gives typed access to the two port-type lists in a WiFi port's capabilities: SupportedPortTypes
 * as UInt16 codes and OtherSupportedPortTypes as free text. Both getters convert the whole stored
 * string array with CimTypesUtils. Both setters convert back to a String[] before calling
 * SetOrAddField, and each list has Exist and Remove companions. The static Enumerate and Delete
 * members forward to CimBase generics, and CimKeys adds nothing beyond
 * CIM_NetworkPortCapabilities.CimKeys.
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
	/// Defines the capabilities of a WiFi wireless network port component.
	/// </summary>
	[SerializableAttribute()]
	[XmlTypeAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiPortCapabilities")]
	[XmlRootAttribute("CIM_WiFiPortCapabilities", Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_WiFiPortCapabilities", IsNullable=false)]
	public class CIM_WiFiPortCapabilities : CIM_NetworkPortCapabilities
	{
		public CIM_WiFiPortCapabilities() : base()
		{
		}

		/// <summary>
		/// The cast on null selects the client-taking base constructor with no client. Field values
		/// then come only from Deserialize on the given XML.
		/// </summary>
		public CIM_WiFiPortCapabilities(String xml) : base(null as IWSManClient)
		{
			this.Deserialize(xml);
		}

		public CIM_WiFiPortCapabilities(IWSManClient client) : base(client)
		{
		}

		public virtual void RemoveOtherSupportedPortTypes()
		{
			this.RemoveField("OtherSupportedPortTypes");
		}
		public virtual bool OtherSupportedPortTypesExist
		{
			get
			{
				return this.ContainsField("OtherSupportedPortTypes");
			}
		}
		[CimField(false, false)]
        public virtual String[] OtherSupportedPortTypes
		{
			get
			{
                // Returns every stored entry, not just element zero.
                return CimTypesUtils.StringArrayToArray<String>(this["OtherSupportedPortTypes"]);
			}
			set
			{
                String[] OtherSupportedPortTypes_value = CimTypesUtils.ArrayToStringArray<String>(value);
				this.SetOrAddField("OtherSupportedPortTypes", OtherSupportedPortTypes_value);
			}
		}

		public virtual void RemoveSupportedPortTypes()
		{
			this.RemoveField("SupportedPortTypes");
		}
		public virtual bool SupportedPortTypesExist
		{
			get
			{
				return this.ContainsField("SupportedPortTypes");
			}
		}
		[CimField(false, false)]
        public virtual UInt16[] SupportedPortTypes
		{
			get
			{
                // Each stored string becomes a UInt16 through StringArrayToArray, so the whole
                // list is returned as numeric codes.
                return CimTypesUtils.StringArrayToArray<UInt16>(this["SupportedPortTypes"]);
			}
			set
			{
                // The codes are converted to a String[] before storing, because SetOrAddField is
                // called with strings here.
                String[] SupportedPortTypes_value = CimTypesUtils.ArrayToStringArray<UInt16>(value);
				this.SetOrAddField("SupportedPortTypes", SupportedPortTypes_value);
			}
		}

		public static Collection<CIM_WiFiPortCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			// Wraps the instances returned by the generic enumeration in a Collection typed to
			// this class, passing cimKeys on unchanged.
			return new Collection<CIM_WiFiPortCapabilities>(CimBase.Enumerate<CIM_WiFiPortCapabilities>(client, cimKeys));
		}

		public static Collection<CIM_WiFiPortCapabilities> Enumerate(IWSManClient client)
		{
			return new Collection<CIM_WiFiPortCapabilities>(CimBase.Enumerate<CIM_WiFiPortCapabilities>(client));
		}

		public static void Delete(IWSManClient client)
		{
			// Forwards to the generic delete with this class as the type argument.
			CimBase.Delete<CIM_WiFiPortCapabilities>(client);
		}
		public class CimKeys : CIM_NetworkPortCapabilities.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
}
#pragma warning restore 1591
