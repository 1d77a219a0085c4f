using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using System.Globalization;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_RemoteServiceAccessPoint class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_RemoteServiceAccessPoint</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemoteServiceAccessPoint")]
	[XmlRootAttribute("CIM_RemoteServiceAccessPoint", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemoteServiceAccessPoint", IsNullable = false)]
	[Serializable]
	public partial class CIM_RemoteServiceAccessPoint : CIM_ServiceAccessPoint
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_RemoteServiceAccessPoint class.
		///</summary>
		public CIM_RemoteServiceAccessPoint() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemoteServiceAccessPoint.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_RemoteServiceAccessPoint(string xml) : base(null as IWSManClient)
        {
            // The base gets a null client, so this instance holds XML data only.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemoteServiceAccessPoint class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_RemoteServiceAccessPoint(IWSManClient client) : base(client) {}

		#region public properties
				
			/// <summary>
			///  Removes AccessContext field. 
			/// </summary>
			public virtual void RemoveAccessContext()
			{
				RemoveField("AccessContext");
			}

			/// <summary>
			///  AccessContext field existence flag.
			/// </summary>
			public virtual bool AccessContextExist
			{
				get { return ContainsField("AccessContext");}
			}

			/// <summary>
			///  AccessContext field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,false)]
			public virtual ushort AccessContext
			{
				get
				{
					// The invariant culture gives locale-independent parsing; check
					// AccessContextExist first, because an absent field fails on index 0.
					return ushort.Parse(this["AccessContext"][0], CultureInfo.InvariantCulture);
				}
				set
				{
					// Invariant text form pairs with the parse in the getter.
					SetOrAddField("AccessContext",  value.ToString(CultureInfo.InvariantCulture));
				}
			}
		
			/// <summary>
			///  Removes AccessInfo field. 
			/// </summary>
			public virtual void RemoveAccessInfo()
			{
				RemoveField("AccessInfo");
			}

			/// <summary>
			///  AccessInfo field existence flag.
			/// </summary>
			public virtual bool AccessInfoExist
			{
				get { return ContainsField("AccessInfo");}
			}

			/// <summary>
			///  AccessInfo field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string AccessInfo
			{
				get
				{
					// AccessInfo is free text kept as given; nothing here checks it against
					// InfoFormat.
					return GetField("AccessInfo")[0];
				}
				set
				{
					SetOrAddField("AccessInfo", value);
				}
			}
		
			/// <summary>
			///  Removes InfoFormat field. 
			/// </summary>
			public virtual void RemoveInfoFormat()
			{
				RemoveField("InfoFormat");
			}

			/// <summary>
			///  InfoFormat field existence flag.
			/// </summary>
			public virtual bool InfoFormatExist
			{
				get { return ContainsField("InfoFormat");}
			}

			/// <summary>
			///  InfoFormat field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,false)]
			public virtual ushort InfoFormat
			{
				get
				{
					// InfoFormat is parsed like AccessContext: invariant culture, range 0 to
					// 65535, and it throws when absent or when the text is not a number.
					return ushort.Parse(this["InfoFormat"][0], CultureInfo.InvariantCulture);
				}
				set
				{
					SetOrAddField("InfoFormat",  value.ToString(CultureInfo.InvariantCulture));
				}
			}
		
			/// <summary>
			///  Removes OtherAccessContext field. 
			/// </summary>
			public virtual void RemoveOtherAccessContext()
			{
				RemoveField("OtherAccessContext");
			}

			/// <summary>
			///  OtherAccessContext field existence flag.
			/// </summary>
			public virtual bool OtherAccessContextExist
			{
				get { return ContainsField("OtherAccessContext");}
			}

			/// <summary>
			///  OtherAccessContext field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string OtherAccessContext
			{
				get
				{
					// Optional text read at index 0; check OtherAccessContextExist before reading.
					return GetField("OtherAccessContext")[0];
				}
				set
				{
					SetOrAddField("OtherAccessContext", value);
				}
			}
		
			/// <summary>
			///  Removes OtherInfoFormatDescription field. 
			/// </summary>
			public virtual void RemoveOtherInfoFormatDescription()
			{
				RemoveField("OtherInfoFormatDescription");
			}

			/// <summary>
			///  OtherInfoFormatDescription field existence flag.
			/// </summary>
			public virtual bool OtherInfoFormatDescriptionExist
			{
				get { return ContainsField("OtherInfoFormatDescription");}
			}

			/// <summary>
			///  OtherInfoFormatDescription field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string OtherInfoFormatDescription
			{
				get
				{
					// Optional text; reading it when absent fails instead of returning null.
					return GetField("OtherInfoFormatDescription")[0];
				}
				set
				{
					SetOrAddField("OtherInfoFormatDescription", value);
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_RemoteServiceAccessPoint objects representing the CIM_RemoteServiceAccessPoint instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_RemoteServiceAccessPoint objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteServiceAccessPoint</implements>
			///</remarks>
            public new static Collection<CIM_RemoteServiceAccessPoint> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               // The selectors in cimKeys go to the base enumeration unchanged; this class adds no
               // key properties of its own.
               return new Collection<CIM_RemoteServiceAccessPoint>(CimBase.Enumerate<CIM_RemoteServiceAccessPoint>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_RemoteServiceAccessPoint objects representing the CIM_RemoteServiceAccessPoint
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_RemoteServiceAccessPoint objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteServiceAccessPoint</implements>
			///</remarks>
			public new static Collection<CIM_RemoteServiceAccessPoint> Enumerate(IWSManClient client)
			{
				return new Collection<CIM_RemoteServiceAccessPoint>(CimBase.Enumerate<CIM_RemoteServiceAccessPoint>(client));
			}

            ///<summary>
            /// Deletes the CIM_RemoteServiceAccessPoint instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemoteServiceAccessPoint</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				CimBase.Delete<CIM_RemoteServiceAccessPoint>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_RemoteServiceAccessPoint</summary>
		public new class CimKeys:CIM_ServiceAccessPoint.CimKeys
		{
		#region CimKey Properties
		#endregion
		}
	}
}	
