using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_RoleBasedManagementCapabilities class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_RoleBasedManagementCapabilities</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RoleBasedManagementCapabilities")]
	[XmlRootAttribute("CIM_RoleBasedManagementCapabilities", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RoleBasedManagementCapabilities", IsNullable = false)]
	[Serializable]
	public partial class CIM_RoleBasedManagementCapabilities : CIM_PrivilegeManagementCapabilities
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_RoleBasedManagementCapabilities class.
		///</summary>
		public CIM_RoleBasedManagementCapabilities() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_RoleBasedManagementCapabilities.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_RoleBasedManagementCapabilities(string xml) : base(null as IWSManClient)
        {
            // Data-only instance: the base gets a null client.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_RoleBasedManagementCapabilities class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_RoleBasedManagementCapabilities(IWSManClient client) : base(client) {}

		#region public properties
				
			/// <summary>
			///  Removes SupportedMethods field. 
			/// </summary>
			public override void RemoveSupportedMethods()
			{
				// An override, so removing SupportedMethods through a base-class reference clears
				// the field named here.
				RemoveField("SupportedMethods");
			}

			/// <summary>
			///  SupportedMethods field existence flag.
			/// </summary>
			public override bool SupportedMethodsExist
			{
				get { return ContainsField("SupportedMethods");}
			}

			/// <summary>
			///  SupportedMethods field. 
			/// </summary>
			[CimField(false,false)]
			public override ushort[] SupportedMethods
			{
				get 
				{ 
					// SupportedMethods is parsed from text into ushorts; an entry that is not a
					// valid ushort makes the read fail.
					return CimTypesUtils.StringArrayToArray<ushort>(this["SupportedMethods"]);
				}
				set 
				{
					string[] ret = CimTypesUtils.ArrayToStringArray<ushort>(value); 
					// Overrides the base setter, so a write through a base reference still stores
					// the field under this class.
					SetOrAddField("SupportedMethods", ret);
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_RoleBasedManagementCapabilities objects representing the CIM_RoleBasedManagementCapabilities instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_RoleBasedManagementCapabilities objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RoleBasedManagementCapabilities</implements>
			///</remarks>
            public new static Collection<CIM_RoleBasedManagementCapabilities> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               return new Collection<CIM_RoleBasedManagementCapabilities>(CimBase.Enumerate<CIM_RoleBasedManagementCapabilities>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_RoleBasedManagementCapabilities objects representing the CIM_RoleBasedManagementCapabilities
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_RoleBasedManagementCapabilities objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RoleBasedManagementCapabilities</implements>
			///</remarks>
			public new static Collection<CIM_RoleBasedManagementCapabilities> Enumerate(IWSManClient client)
			{
				// Returns a new Collection typed to this class, copied from the base result.
				return new Collection<CIM_RoleBasedManagementCapabilities>(CimBase.Enumerate<CIM_RoleBasedManagementCapabilities>(client));
			}

            ///<summary>
            /// Deletes the CIM_RoleBasedManagementCapabilities instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_RoleBasedManagementCapabilities</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				CimBase.Delete<CIM_RoleBasedManagementCapabilities>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_RoleBasedManagementCapabilities</summary>
		public new class CimKeys:CIM_PrivilegeManagementCapabilities.CimKeys
		{
		#region CimKey Properties
		#endregion
		}
	}
}	
