using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using System.Globalization;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_RemoteIdentity class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_RemoteIdentity</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemoteIdentity")]
	[XmlRootAttribute("CIM_RemoteIdentity", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemoteIdentity", IsNullable = false)]
	[Serializable]
	public partial class CIM_RemoteIdentity : CIM_Identity
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_RemoteIdentity class.
		///</summary>
		public CIM_RemoteIdentity() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemoteIdentity.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_RemoteIdentity(string xml) : base(null as IWSManClient)
        {
            // Data only: the base gets a null client, so calls that need the service need an
            // instance built with a client.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemoteIdentity class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_RemoteIdentity(IWSManClient client) : base(client) {}

		#region public properties
				
			/// <summary>
			///  Removes Name field. 
			/// </summary>
			public virtual void RemoveName()
			{
				RemoveField("Name");
			}

			/// <summary>
			///  Name field existence flag.
			/// </summary>
			public virtual bool NameExist
			{
				get { return ContainsField("Name");}
			}

			/// <summary>
			///  Name field. 
			/// </summary>
			[CimField(false,false)]
			public virtual byte[] Name
			{
				// Name goes over the wire as Base64 and is decoded here; text that is not valid
				// Base64 throws FormatException, and an absent field fails on index 0.
				get { return Convert.FromBase64String(GetField("Name")[0]); }
				// Convert.ToBase64String throws on a null array, so use RemoveName to clear the
				// field instead.
				set { SetOrAddField("Name", Convert.ToBase64String(value));  }
			}
		
			/// <summary>
			///  Removes NameFormat field. 
			/// </summary>
			public virtual void RemoveNameFormat()
			{
				RemoveField("NameFormat");
			}

			/// <summary>
			///  NameFormat field existence flag.
			/// </summary>
			public virtual bool NameFormatExist
			{
				get { return ContainsField("NameFormat");}
			}

			/// <summary>
			///  NameFormat field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,false)]
			public virtual ushort NameFormat
			{
				get
				{
					// Invariant-culture parse; read NameFormatExist first since the field is
					// optional.
					return ushort.Parse(this["NameFormat"][0], CultureInfo.InvariantCulture);
				}
				set
				{
					SetOrAddField("NameFormat",  value.ToString(CultureInfo.InvariantCulture));
				}
			}
		
			/// <summary>
			///  Removes OtherNameFormat field. 
			/// </summary>
			public virtual void RemoveOtherNameFormat()
			{
				RemoveField("OtherNameFormat");
			}

			/// <summary>
			///  OtherNameFormat field existence flag.
			/// </summary>
			public virtual bool OtherNameFormatExist
			{
				get { return ContainsField("OtherNameFormat");}
			}

			/// <summary>
			///  OtherNameFormat field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string OtherNameFormat
			{
				get
				{
					// Optional text field read at index 0 without a check; OtherNameFormatExist
					// tells whether it is present.
					return GetField("OtherNameFormat")[0];
				}
				set
				{
					SetOrAddField("OtherNameFormat", value);
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_RemoteIdentity objects representing the CIM_RemoteIdentity instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_RemoteIdentity objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteIdentity</implements>
			///</remarks>
            public new static Collection<CIM_RemoteIdentity> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               return new Collection<CIM_RemoteIdentity>(CimBase.Enumerate<CIM_RemoteIdentity>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_RemoteIdentity objects representing the CIM_RemoteIdentity
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_RemoteIdentity objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteIdentity</implements>
			///</remarks>
			public new static Collection<CIM_RemoteIdentity> Enumerate(IWSManClient client)
			{
				return new Collection<CIM_RemoteIdentity>(CimBase.Enumerate<CIM_RemoteIdentity>(client));
			}

            ///<summary>
            /// Deletes the CIM_RemoteIdentity instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteIdentity</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				// The generic Delete is bound to CIM_RemoteIdentity, so the request names this
				// class, not CIM_Identity.
				CimBase.Delete<CIM_RemoteIdentity>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_RemoteIdentity</summary>
		public new class CimKeys:CIM_Identity.CimKeys
		{
		#region CimKey Properties
		#endregion
		}
	}
}	
