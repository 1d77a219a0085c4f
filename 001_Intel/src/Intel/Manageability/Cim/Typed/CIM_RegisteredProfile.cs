using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using System.Globalization;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_RegisteredProfile class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_RegisteredProfile</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RegisteredProfile")]
	[XmlRootAttribute("CIM_RegisteredProfile", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RegisteredProfile", IsNullable = false)]
	[Serializable]
	public partial class CIM_RegisteredProfile : CIM_ManagedElement
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_RegisteredProfile class.
		///</summary>
		public CIM_RegisteredProfile() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_RegisteredProfile.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_RegisteredProfile(string xml) : base(null as IWSManClient)
        {
            // The XML constructor gives the base a null client, so the object only carries parsed
            // data until it is used with a real client.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_RegisteredProfile class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_RegisteredProfile(IWSManClient client) : base(client) {}

		#region public properties
				
			/// <summary>
			///  Removes AdvertiseTypeDescriptions field. 
			/// </summary>
			public virtual void RemoveAdvertiseTypeDescriptions()
			{
				RemoveField("AdvertiseTypeDescriptions");
			}

			/// <summary>
			///  AdvertiseTypeDescriptions field existence flag.
			/// </summary>
			public virtual bool AdvertiseTypeDescriptionsExist
			{
				get { return ContainsField("AdvertiseTypeDescriptions");}
			}

			/// <summary>
			///  AdvertiseTypeDescriptions field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string[] AdvertiseTypeDescriptions
			{
				get 
				{ 
					// Array fields go through CimTypesUtils in both directions, so a value that
					// was read can be written back unchanged; reading an absent field goes through
					// the indexer, and RemoveAdvertiseTypeDescriptions plus
					// AdvertiseTypeDescriptionsExist handle the optional case.
					return CimTypesUtils.StringArrayToArray<string>(this["AdvertiseTypeDescriptions"]);
				}
				set 
				{
					string[] ret = CimTypesUtils.ArrayToStringArray<string>(value); 
					SetOrAddField("AdvertiseTypeDescriptions", ret);
				}
			}

			/// <summary>
			///  AdvertiseTypes field. 
			/// </summary>
			[CimField(false,true)]
			public virtual ushort[] AdvertiseTypes
			{
				get 
				{ 
					// AdvertiseTypes is marked as required in CimField and has no Remove or Exist
					// member, so every instance is expected to carry it.
					return CimTypesUtils.StringArrayToArray<ushort>(this["AdvertiseTypes"]);
				}
				set 
				{
					string[] ret = CimTypesUtils.ArrayToStringArray<ushort>(value); 
					SetOrAddField("AdvertiseTypes", ret);
				}
			}
			
			/// <summary>
			///  InstanceID field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(true,true)]
			public override string InstanceID
			{
				get
				{
					// InstanceID is the only key of this class, as CimKeys shows; index 0 is read
					// with no check, so the field must be present.
					return GetField("InstanceID")[0];
				}
				set
				{
					SetOrAddField("InstanceID", value);
				}
			}
		
			/// <summary>
			///  Removes OtherRegisteredOrganization field. 
			/// </summary>
			public virtual void RemoveOtherRegisteredOrganization()
			{
				RemoveField("OtherRegisteredOrganization");
			}

			/// <summary>
			///  OtherRegisteredOrganization field existence flag.
			/// </summary>
			public virtual bool OtherRegisteredOrganizationExist
			{
				get { return ContainsField("OtherRegisteredOrganization");}
			}

			/// <summary>
			///  OtherRegisteredOrganization field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string OtherRegisteredOrganization
			{
				get
				{
					// This optional field is read at index 0 with no check; test
					// OtherRegisteredOrganizationExist first when the field may be absent.
					return GetField("OtherRegisteredOrganization")[0];
				}
				set
				{
					SetOrAddField("OtherRegisteredOrganization", value);
				}
			}
			
			/// <summary>
			///  RegisteredName field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,true)]
			public virtual string RegisteredName
			{
				get
				{
					return GetField("RegisteredName")[0];
				}
				set
				{
					SetOrAddField("RegisteredName", value);
				}
			}
			
			/// <summary>
			///  RegisteredOrganization field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,true)]
			public virtual ushort RegisteredOrganization
			{
				get
				{
					// The invariant culture keeps parsing independent of the host locale, and a
					// value outside 0 to 65535 throws OverflowException instead of wrapping.
					return ushort.Parse(this["RegisteredOrganization"][0], CultureInfo.InvariantCulture);
				}
				set
				{
					// The invariant culture here pairs with the parse above, so a written value
					// reads back the same on any locale.
					SetOrAddField("RegisteredOrganization",  value.ToString(CultureInfo.InvariantCulture));
				}
			}
			
			/// <summary>
			///  RegisteredVersion field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,true)]
			public virtual string RegisteredVersion
			{
				get
				{
					return GetField("RegisteredVersion")[0];
				}
				set
				{
					SetOrAddField("RegisteredVersion", value);
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_RegisteredProfile objects representing the CIM_RegisteredProfile instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_RegisteredProfile objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RegisteredProfile</implements>
			///</remarks>
            public new static Collection<CIM_RegisteredProfile> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               return new Collection<CIM_RegisteredProfile>(CimBase.Enumerate<CIM_RegisteredProfile>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_RegisteredProfile objects representing the CIM_RegisteredProfile
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_RegisteredProfile objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RegisteredProfile</implements>
			///</remarks>
			public new static Collection<CIM_RegisteredProfile> Enumerate(IWSManClient client)
			{
				return new Collection<CIM_RegisteredProfile>(CimBase.Enumerate<CIM_RegisteredProfile>(client));
			}

            ///<summary>
            /// Deletes the CIM_RegisteredProfile instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_RegisteredProfile</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				CimBase.Delete<CIM_RegisteredProfile>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_RegisteredProfile</summary>
		public new class CimKeys:CIM_ManagedElement.CimKeys
		{
		#region CimKey Properties
					
				/// <summary>InstanceID key</summary>
				public virtual string InstanceID
				{
					// The string key is used as written, with no reference wrapping, unlike the
					// reference keys of association classes.
					get { return GetKey("InstanceID");  }
					set { SetOrAddKey("InstanceID", value); }
				}
		#endregion
		}
	}
}	
