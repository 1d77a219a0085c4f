using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_Role class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_Role</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Role")]
	[XmlRootAttribute("CIM_Role", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Role", IsNullable = false)]
	[Serializable]
	public partial class CIM_Role : CIM_Collection
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_Role class.
		///</summary>
		public CIM_Role() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_Role.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_Role(string xml) : base(null as IWSManClient)
        {
            // Data-only instance: the base gets a null client.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_Role class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_Role(IWSManClient client) : base(client) {}

		#region public properties
				
			/// <summary>
			///  Removes BusinessCategory field. 
			/// </summary>
			public virtual void RemoveBusinessCategory()
			{
				RemoveField("BusinessCategory");
			}

			/// <summary>
			///  BusinessCategory field existence flag.
			/// </summary>
			public virtual bool BusinessCategoryExist
			{
				get { return ContainsField("BusinessCategory");}
			}

			/// <summary>
			///  BusinessCategory field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string BusinessCategory
			{
				get
				{
					// Optional text read at index 0; check BusinessCategoryExist before reading.
					return GetField("BusinessCategory")[0];
				}
				set
				{
					SetOrAddField("BusinessCategory", value);
				}
			}
			
			/// <summary>
			///  CommonName field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,true)]
			public virtual string CommonName
			{
				get
				{
					// CommonName is marked as required but is not a key, so it is absent from
					// CimKeys.
					return GetField("CommonName")[0];
				}
				set
				{
					SetOrAddField("CommonName", value);
				}
			}
			
			/// <summary>
			///  CreationClassName field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(true,true)]
			public virtual string CreationClassName
			{
				get
				{
					// CreationClassName and Name together make the key of this class, matching the
					// two properties in CimKeys.
					return GetField("CreationClassName")[0];
				}
				set
				{
					SetOrAddField("CreationClassName", value);
				}
			}
			
			/// <summary>
			///  Name field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(true,true)]
			public virtual string Name
			{
				get
				{
					return GetField("Name")[0];
				}
				set
				{
					SetOrAddField("Name", value);
				}
			}
		
			/// <summary>
			///  Removes RoleCharacteristics field. 
			/// </summary>
			public virtual void RemoveRoleCharacteristics()
			{
				RemoveField("RoleCharacteristics");
			}

			/// <summary>
			///  RoleCharacteristics field existence flag.
			/// </summary>
			public virtual bool RoleCharacteristicsExist
			{
				get { return ContainsField("RoleCharacteristics");}
			}

			/// <summary>
			///  RoleCharacteristics field. 
			/// </summary>
			[CimField(false,false)]
			public virtual ushort[] RoleCharacteristics
			{
				get 
				{ 
					// The ushort values are parsed from their text form; one bad entry makes the
					// whole read fail.
					return CimTypesUtils.StringArrayToArray<ushort>(this["RoleCharacteristics"]);
				}
				set 
				{
					// Each value is turned back into text for the field, so the order of the array
					// is kept.
					string[] ret = CimTypesUtils.ArrayToStringArray<ushort>(value); 
					SetOrAddField("RoleCharacteristics", ret);
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_Role objects representing the CIM_Role instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_Role objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_Role</implements>
			///</remarks>
            public new static Collection<CIM_Role> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               return new Collection<CIM_Role>(CimBase.Enumerate<CIM_Role>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_Role objects representing the CIM_Role
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_Role objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_Role</implements>
			///</remarks>
			public new static Collection<CIM_Role> Enumerate(IWSManClient client)
			{
				return new Collection<CIM_Role>(CimBase.Enumerate<CIM_Role>(client));
			}

            ///<summary>
            /// Deletes the CIM_Role instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_Role</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				CimBase.Delete<CIM_Role>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_Role</summary>
		public new class CimKeys:CIM_Collection.CimKeys
		{
		#region CimKey Properties
					
				/// <summary>CreationClassName key</summary>
				public virtual string CreationClassName
				{
					// Set both key parts, CreationClassName and Name, to select a single role.
					get { return GetKey("CreationClassName");  }
					set { SetOrAddKey("CreationClassName", value); }
				}
					
				/// <summary>Name key</summary>
				public virtual string Name
				{
					get { return GetKey("Name");  }
					set { SetOrAddKey("Name", value); }
				}
		#endregion
		}
	}
}	
