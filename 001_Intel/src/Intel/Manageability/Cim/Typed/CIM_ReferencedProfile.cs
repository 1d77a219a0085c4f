using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_ReferencedProfile class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_ReferencedProfile</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ReferencedProfile")]
	[XmlRootAttribute("CIM_ReferencedProfile", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ReferencedProfile", IsNullable = false)]
	[Serializable]
	public partial class CIM_ReferencedProfile : CIM_Dependency
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_ReferencedProfile class.
		///</summary>
		public CIM_ReferencedProfile() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_ReferencedProfile.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_ReferencedProfile(string xml) : base(null as IWSManClient)
        {
            // The XML constructor passes a null client to the base, so an instance built this way
            // holds parsed field values only; Enumerate and Delete need an instance built with a
            // client.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_ReferencedProfile class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_ReferencedProfile(IWSManClient client) : base(client) {}

		#region public properties
	
			/// <summary>
			///  Antecedent field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(true,false)]
			public override CimReference Antecedent
			{
				get
				{
					// Index 0 is read without a count check, so the getter fails when the
					// Antecedent field holds no value; Antecedent is marked as a key field, so a
					// complete instance always carries it.
					string refXml = GetField("Antecedent")[0];
					// The reference is wrapped with this class's XML namespace and the field name,
					// so it serializes back under the CIM_ReferencedProfile element.
					return new CimReference("Antecedent", XmlNamespace, refXml);
				}
				set
				{
					// Serialize(false) here, against Serialize(true) in the CimKeys setter, keeps
					// the field form of the reference apart from the selector form used for keys.
					SetOrAddField("Antecedent", value.Serialize(false));
				}
			}

			/// <summary>
			///  Dependent field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(true,false)]
			public override CimReference Dependent
			{
				get
				{
					// Same rule as Antecedent: the first value of Dependent is used, and a missing
					// value makes the getter fail.
					string refXml = GetField("Dependent")[0];
					return new CimReference("Dependent", XmlNamespace, refXml);
				}
				set
				{
					SetOrAddField("Dependent", value.Serialize(false));
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_ReferencedProfile objects representing the CIM_ReferencedProfile instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_ReferencedProfile objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_ReferencedProfile</implements>
			///</remarks>
            public new static Collection<CIM_ReferencedProfile> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               // The base enumeration result is copied into a new Collection, so changes to the
               // returned list never touch the base result.
               return new Collection<CIM_ReferencedProfile>(CimBase.Enumerate<CIM_ReferencedProfile>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_ReferencedProfile objects representing the CIM_ReferencedProfile
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_ReferencedProfile objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_ReferencedProfile</implements>
			///</remarks>
			public new static Collection<CIM_ReferencedProfile> Enumerate(IWSManClient client)
			{
				return new Collection<CIM_ReferencedProfile>(CimBase.Enumerate<CIM_ReferencedProfile>(client));
			}

            ///<summary>
            /// Deletes the CIM_ReferencedProfile instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_ReferencedProfile</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				// Delete is generic on this type, so the resource class in the request is
				// CIM_ReferencedProfile even when the call goes through a base type.
				CimBase.Delete<CIM_ReferencedProfile>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_ReferencedProfile</summary>
		public new class CimKeys:CIM_Dependency.CimKeys
		{
		#region CimKey Properties
					
				/// <summary>Antecedent key</summary>
				public virtual CimReference Antecedent
				{
					// A key that was never set gives GetKey's result straight to
					// CimReference.Deserialize, so set both keys before using them as selectors.
					get { return CimReference.Deserialize(GetKey("Antecedent"));  }
					// Keys are serialized with true, the selector form; this differs from the
					// field form written by the property setters.
					set { SetOrAddKey("Antecedent", value.Serialize(true)); }
				}
					
				/// <summary>Dependent key</summary>
				public virtual CimReference Dependent
				{
					get { return CimReference.Deserialize(GetKey("Dependent"));  }
					set { SetOrAddKey("Dependent", value.Serialize(true)); }
				}
		#endregion
		}
	}
}	
