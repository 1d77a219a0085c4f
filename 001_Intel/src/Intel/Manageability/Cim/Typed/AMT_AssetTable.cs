using System;
using System.Collections.ObjectModel;
using Intel.Manageability;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim;
using Intel.Manageability.WSManagement;
using System.Xml.Serialization;
using System.Globalization;
using System.ComponentModel;

namespace Intel.Manageability.Cim.Typed
{   
	/// <summary>
	/// Typed wrapper over one asset table; InstanceID and TableType together identify the instance.
	/// </summary>
	[Serializable]
	[XmlRoot("AMT_AssetTable", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AssetTable", IsNullable = false)]
	[XmlType(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AssetTable")]
	
	public class AMT_AssetTable : CIM_ManagedElement
	{
		public AMT_AssetTable()
		{
		}
		
		/// <summary>
		/// construct a new instance from xml (such as received from Get method)
		/// </summary>
		public AMT_AssetTable(String xml) : base(null as IWSManClient)
		{
			Deserialize(xml);
		}
		
		public AMT_AssetTable(IWSManClient client) : base(client)
		{
		}
		
		
		#region Properities
		#region Key

		//	 Description copied from the mof
		//	Key for AMT_AssetTable. Unique key for determining instance
		[CimField(isKey : true, isMandatory : true)]
		public override string InstanceID
		{
			get
			{
				// GetField is used for the string key, so no parsing happens and the raw field
				// text is returned.
				return GetField("InstanceID")[0];
			}
			
			set
			{
				SetOrAddField("InstanceID", value);
			}
		}
		#endregion
		
		/// <summary>Table Data
		/// </summary>
		[CimField(isKey : false, isMandatory : true)]
		public virtual byte[] TableData
		{
			get
			{
				// Table data travels as base64 text; reading decodes it on every access, so each
				// call returns a new array and edits to it are not written back.
				return Convert.FromBase64String(GetField("TableData")[0]);
			}
			
			set
			{
				// A null array makes Convert.ToBase64String throw, so this mandatory field cannot
				// be cleared through the setter.
				SetOrAddField("TableData", Convert.ToBase64String(value));
			}
		}
		/// <summary>Table Type
		//	 Description copied from the mof
		/// Key for AMT_AssetTable. Unique key for determining table
		/// </summary>
		[CimField(isKey : true, isMandatory : true)]
		public virtual uint TableType
		{
			get
			{
				// A missing field or text outside the uint range makes the getter throw; the
				// setter writes the same invariant-culture form.
				return uint.Parse(this["TableType"][0], CultureInfo.InvariantCulture);
			}
			
			set
			{
				SetOrAddField("TableType", value.ToString(CultureInfo.InvariantCulture));
			}
		}
		
		public virtual void RemoveTableTypeInfo()
		{
			RemoveField("TableTypeInfo");
		}
		
		//	Description copied from the mof
		//	This propert describes the type of asset as a free-form string.
		//	It is used only when the Table Type (AMT_AssetTableService:: TableTypes) is 0xFFFFFFFF.
		//	This can be used for cases such as vendor-specific names, or the standard table names.
		public virtual bool TableTypeInfoExist
		{
			get
			{
				return ContainsField("TableTypeInfo");
			}
		}
		
		/// <summary>
		//	This propert describes the type of asset as a free-form string.
		//	It is used only when the Table Type (AMT_AssetTableService:: TableTypes) is 0xFFFFFFFF.
		//	This can be used for cases such as vendor-specific names, or the standard table names.
		/// </summary>
		[CimField(isKey : false, isMandatory : false)]
		public virtual string TableTypeInfo
		{
			get
			{
				return GetField("TableTypeInfo")[0];
			}
			
			set
			{
				SetOrAddField("TableTypeInfo", value);
			}
		}
		#endregion
		
		

		#region enumeration support methods

		/// <summary>
		/// Enumerate objects from device using keys
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AssetTable> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			return new Collection<AMT_AssetTable>(CimBase.Enumerate<AMT_AssetTable>(client, cimKeys));
		}

		/// <summary>
		/// Enumerate objects from device
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AssetTable> Enumerate(IWSManClient client)
		{
			return new Collection<AMT_AssetTable>(CimBase.Enumerate<AMT_AssetTable>(client));
		}

		public static void Delete(IWSManClient client)
		{
			CimBase.Delete<AMT_AssetTable>(client);
		}
		#endregion
		
		/// <summary>
		/// Key set used with Enumerate to select asset tables by InstanceID and TableType.
		/// </summary>
		public class CimKeys : CIM_ManagedElement.CimKeys
		{
			
			#region Key
			public virtual string InstanceID
			{
				get
				{
					return GetKey("InstanceID");
				}
				
				set
				{
					SetOrAddKey("InstanceID", value);
				}
			}
			
			public virtual uint TableType
			{
				get
				{
					// Throws if the TableType key has not been set on this key set.
					return uint.Parse(GetKey("TableType"), CultureInfo.InvariantCulture);
				}
				
				set
				{
					SetOrAddKey("TableType", value.ToString(CultureInfo.InvariantCulture));
				}
			}
			#endregion
			public CimKeys() : base()
			{
			}
		}
	}
	
}
