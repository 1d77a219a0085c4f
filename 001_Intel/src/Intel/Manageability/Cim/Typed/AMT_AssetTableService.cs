/*
 * Typed wrapper for the AMT_AssetTableService CIM class. An instance is created empty, parsed from
 * XML through Deserialize, or bound to a WS-Management client. Its single declared property, the
 * mandatory TableTypes array, is read and written through the base class field store as strings.
 * The static Enumerate and Delete methods forward to the generic CimBase helpers for this type,
 * and the nested CimKeys adds no keys to those of CIM_Service.
 */
using System;
using System.Collections.ObjectModel;
using Intel.Manageability;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim;
using Intel.Manageability.WSManagement;
using System.Xml.Serialization;

namespace Intel.Manageability.Cim.Typed
{   
	[Serializable]
	[XmlRoot("AMT_AssetTableService", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AssetTableService", IsNullable = false)]
	[XmlType(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AssetTableService")]
	
	public class AMT_AssetTableService : CIM_Service
	{
		public AMT_AssetTableService()
		{
		}
		
		/// <summary>
		/// construct a new instance from xml (such as received from Get method)
		/// </summary>
		public AMT_AssetTableService(String xml) : base(null as IWSManClient)
		{
			// The base is given a null client, so the field values come only from the parsed XML.
			Deserialize(xml);
		}
		
		public AMT_AssetTableService(IWSManClient client) : base(client)
		{
		}
		
		#region Properities
		
		[CimField(isKey : false, isMandatory : true)]
		public virtual string[] TableTypes
		{
			get
			{
				// The TableTypes field is stored as a list of strings, which becomes the returned
				// array.
				return CimTypesUtils.StringArrayToArray<string>(this["TableTypes"]);
			}
			
			set
			{
				// Each element is turned into its string form before the field is set or added.
				String[] tmpArr = CimTypesUtils.ArrayToStringArray(value);
				SetOrAddField("TableTypes", tmpArr);
			}
		}
		#endregion
		
		
		#region enumeration support methods

		/// <summary>
		/// Enumerate objects from device using keys
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AssetTableService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			// The enumerated instances are copied into a new Collection, and cimKeys selects which
			// instances are requested.
			return new Collection<AMT_AssetTableService>(CimBase.Enumerate<AMT_AssetTableService>(client, cimKeys));
		}

		/// <summary>
		/// Enumerate objects from device
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AssetTableService> Enumerate(IWSManClient client)
		{
			return new Collection<AMT_AssetTableService>(CimBase.Enumerate<AMT_AssetTableService>(client));
		}

		public static void Delete(IWSManClient client)
		{
			CimBase.Delete<AMT_AssetTableService>(client);
		}
		#endregion

		 
		public class CimKeys : CIM_Service.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
	
}
