using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_RoleBasedAuthorizationService class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_RoleBasedAuthorizationService</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RoleBasedAuthorizationService")]
	[XmlRootAttribute("CIM_RoleBasedAuthorizationService", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RoleBasedAuthorizationService", IsNullable = false)]
	[Serializable]
	public partial class CIM_RoleBasedAuthorizationService : CIM_PrivilegeManagementService
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_RoleBasedAuthorizationService class.
		///</summary>
		public CIM_RoleBasedAuthorizationService() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_RoleBasedAuthorizationService.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_RoleBasedAuthorizationService(string xml) : base(null as IWSManClient)
        {
            // The base gets a null client; this class adds no fields, so all data comes from the
            // base properties.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_RoleBasedAuthorizationService class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_RoleBasedAuthorizationService(IWSManClient client) : base(client) {}

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_RoleBasedAuthorizationService objects representing the CIM_RoleBasedAuthorizationService instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_RoleBasedAuthorizationService objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RoleBasedAuthorizationService</implements>
			///</remarks>
            public new static Collection<CIM_RoleBasedAuthorizationService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               // No key properties are added here, so selectors come from the base key class.
               return new Collection<CIM_RoleBasedAuthorizationService>(CimBase.Enumerate<CIM_RoleBasedAuthorizationService>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_RoleBasedAuthorizationService objects representing the CIM_RoleBasedAuthorizationService
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_RoleBasedAuthorizationService objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RoleBasedAuthorizationService</implements>
			///</remarks>
			public new static Collection<CIM_RoleBasedAuthorizationService> Enumerate(IWSManClient client)
			{
				return new Collection<CIM_RoleBasedAuthorizationService>(CimBase.Enumerate<CIM_RoleBasedAuthorizationService>(client));
			}

            ///<summary>
            /// Deletes the CIM_RoleBasedAuthorizationService instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_RoleBasedAuthorizationService</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				// The generic Delete names this class, not its base class, in the request.
				CimBase.Delete<CIM_RoleBasedAuthorizationService>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_RoleBasedAuthorizationService</summary>
		public new class CimKeys:CIM_PrivilegeManagementService.CimKeys
		{
		}
	}
}	
