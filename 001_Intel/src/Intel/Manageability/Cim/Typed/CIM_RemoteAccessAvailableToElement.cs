using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using System.Globalization;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_RemoteAccessAvailableToElement class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_RemoteAccessAvailableToElement</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemoteAccessAvailableToElement")]
	[XmlRootAttribute("CIM_RemoteAccessAvailableToElement", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemoteAccessAvailableToElement", IsNullable = false)]
	[Serializable]
	public partial class CIM_RemoteAccessAvailableToElement : CIM_Dependency
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_RemoteAccessAvailableToElement class.
		///</summary>
		public CIM_RemoteAccessAvailableToElement() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemoteAccessAvailableToElement.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_RemoteAccessAvailableToElement(string xml) : base(null as IWSManClient)
        {
            // A null client goes to the base, so an instance from XML holds data only.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemoteAccessAvailableToElement class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_RemoteAccessAvailableToElement(IWSManClient client) : base(client) {}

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
					// Antecedent is a key reference; its first value is read and wrapped under
					// this class's namespace, and a missing value makes the getter fail.
					string refXml = GetField("Antecedent")[0];
					return new CimReference("Antecedent", XmlNamespace, refXml);
				}
				set
				{
					// Field form of the reference, false; the CimKeys setter uses the selector
					// form, true.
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
					string refXml = GetField("Dependent")[0];
					return new CimReference("Dependent", XmlNamespace, refXml);
				}
				set
				{
					SetOrAddField("Dependent", value.Serialize(false));
				}
			}
		
			/// <summary>
			///  Removes IsDefault field. 
			/// </summary>
			public virtual void RemoveIsDefault()
			{
				RemoveField("IsDefault");
			}

			/// <summary>
			///  IsDefault field existence flag.
			/// </summary>
			public virtual bool IsDefaultExist
			{
				get { return ContainsField("IsDefault");}
			}

			/// <summary>
			///  IsDefault field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,false)]
			public virtual bool IsDefault
			{
				get
				{
					// bool.Parse accepts "true" and "false" in any letter case, so lowercase text
					// from the service parses; any other text throws FormatException.
					return bool.Parse(this["IsDefault"][0]);
				}
				set
				{
					// Written in lowercase because bool.ToString gives "True" and "False" while
					// the wire form expects "true" and "false"; the invariant culture keeps the
					// lowering free of locale rules.
					SetOrAddField("IsDefault",  value.ToString().ToLower(CultureInfo.InvariantCulture));
				}
			}
		
			/// <summary>
			///  Removes OrderOfAccess field. 
			/// </summary>
			public virtual void RemoveOrderOfAccess()
			{
				RemoveField("OrderOfAccess");
			}

			/// <summary>
			///  OrderOfAccess field existence flag.
			/// </summary>
			public virtual bool OrderOfAccessExist
			{
				// Test OrderOfAccessExist before reading, because the getter indexes the first
				// value without a check.
				get { return ContainsField("OrderOfAccess");}
			}

			/// <summary>
			///  OrderOfAccess field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,false)]
			public virtual ushort OrderOfAccess
			{
				get
				{
					// The invariant culture gives locale-independent parsing; text outside the
					// ushort range throws instead of being cut short.
					return ushort.Parse(this["OrderOfAccess"][0], CultureInfo.InvariantCulture);
				}
				set
				{
					SetOrAddField("OrderOfAccess",  value.ToString(CultureInfo.InvariantCulture));
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_RemoteAccessAvailableToElement objects representing the CIM_RemoteAccessAvailableToElement instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_RemoteAccessAvailableToElement objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteAccessAvailableToElement</implements>
			///</remarks>
            public new static Collection<CIM_RemoteAccessAvailableToElement> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               // The returned Collection is a new wrapper around the base result, typed to this
               // association.
               return new Collection<CIM_RemoteAccessAvailableToElement>(CimBase.Enumerate<CIM_RemoteAccessAvailableToElement>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_RemoteAccessAvailableToElement objects representing the CIM_RemoteAccessAvailableToElement
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_RemoteAccessAvailableToElement objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteAccessAvailableToElement</implements>
			///</remarks>
			public new static Collection<CIM_RemoteAccessAvailableToElement> Enumerate(IWSManClient client)
			{
				return new Collection<CIM_RemoteAccessAvailableToElement>(CimBase.Enumerate<CIM_RemoteAccessAvailableToElement>(client));
			}

            ///<summary>
            /// Deletes the CIM_RemoteAccessAvailableToElement instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteAccessAvailableToElement</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				CimBase.Delete<CIM_RemoteAccessAvailableToElement>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_RemoteAccessAvailableToElement</summary>
		public new class CimKeys:CIM_Dependency.CimKeys
		{
		#region CimKey Properties
					
				/// <summary>Antecedent key</summary>
				public virtual CimReference Antecedent
				{
					// Both reference keys must be set before use, or Deserialize gets whatever
					// GetKey returns for a missing key.
					get { return CimReference.Deserialize(GetKey("Antecedent"));  }
					// true gives the selector form of the reference, which differs from the field
					// form.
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
