using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using System.Globalization;

using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	/// CIM_RemotePort class. 
	///</summary>
	/// <remarks>
	///<br/>
	///<implements>CIM_RemotePort</implements>
	///</remarks>
	[XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemotePort")]
	[XmlRootAttribute("CIM_RemotePort", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_RemotePort", IsNullable = false)]
	[Serializable]
	public partial class CIM_RemotePort : CIM_RemoteServiceAccessPoint
	{
		///<summary>
		/// Default constructor. Initializes a new instance of the 
		/// CIM_RemotePort class.
		///</summary>
		public CIM_RemotePort() {}
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemotePort.
        /// </summary>
        /// <param name="xml">XML representation of the class instance</param> 
		public CIM_RemotePort(string xml) : base(null as IWSManClient)
        {
            // The XML constructor sets no client; the instance carries parsed data only.
            Deserialize(xml);
        }		
		
        /// <summary>
        /// Initializes a new instance of the CIM_RemotePort class.
        /// </summary>
        /// <param name="client">IWSManClient object.</param>
		public CIM_RemotePort(IWSManClient client) : base(client) {}

		#region public properties
				
			/// <summary>
			///  Removes OtherProtocolDescription field. 
			/// </summary>
			public virtual void RemoveOtherProtocolDescription()
			{
				RemoveField("OtherProtocolDescription");
			}

			/// <summary>
			///  OtherProtocolDescription field existence flag.
			/// </summary>
			public virtual bool OtherProtocolDescriptionExist
			{
				get { return ContainsField("OtherProtocolDescription");}
			}

			/// <summary>
			///  OtherProtocolDescription field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string OtherProtocolDescription
			{
				get
				{
					// Optional field; reading it when absent fails on index 0, so check
					// OtherProtocolDescriptionExist first.
					return GetField("OtherProtocolDescription")[0];
				}
				set
				{
					SetOrAddField("OtherProtocolDescription", value);
				}
			}
		
			/// <summary>
			///  Removes PortInfo field. 
			/// </summary>
			public virtual void RemovePortInfo()
			{
				RemoveField("PortInfo");
			}

			/// <summary>
			///  PortInfo field existence flag.
			/// </summary>
			public virtual bool PortInfoExist
			{
				get { return ContainsField("PortInfo");}
			}

			/// <summary>
			///  PortInfo field. 
			/// </summary>
			[CimField(false,false)]
			public virtual string PortInfo
			{
				get
				{
					// PortInfo is stored and returned as plain text with no parsing or checks.
					return GetField("PortInfo")[0];
				}
				set
				{
					SetOrAddField("PortInfo", value);
				}
			}
		
			/// <summary>
			///  Removes PortProtocol field. 
			/// </summary>
			public virtual void RemovePortProtocol()
			{
				RemoveField("PortProtocol");
			}

			/// <summary>
			///  PortProtocol field existence flag.
			/// </summary>
			public virtual bool PortProtocolExist
			{
				get { return ContainsField("PortProtocol");}
			}

			/// <summary>
			///  PortProtocol field. WSManagement client will set the appropriate
			///  field in the request. 
			/// </summary>
			[CimField(false,false)]
			public virtual ushort PortProtocol
			{
				get
				{
					// Invariant-culture parse of an optional ushort; a missing field or an
					// out-of-range value throws.
					return ushort.Parse(this["PortProtocol"][0], CultureInfo.InvariantCulture);
				}
				set
				{
					// Written with the invariant culture so it round-trips with the getter.
					SetOrAddField("PortProtocol",  value.ToString(CultureInfo.InvariantCulture));
				}
			}

        #endregion

		#region CIM methods

			/// <summary>
            /// Gets a collection of CIM_RemotePort objects representing the CIM_RemotePort instances for those instances which are enumerated by the specified wsManClient and cimKeys.
            ///</summary>
            ///<param name="client">The WSManClient client cim enumeration refers to.</param>
            ///<param name="cimKeys">The cimKeys uniquely define instances within a specified namespace.</param>
            ///<returns>A collection of CIM_RemotePort objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemotePort</implements>
			///</remarks>
            public new static Collection<CIM_RemotePort> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
            {
               return new Collection<CIM_RemotePort>(CimBase.Enumerate<CIM_RemotePort>(client, cimKeys));
            }

            ///<summary>
            /// Gets a collection of CIM_RemotePort objects representing the CIM_RemotePort
            /// instances which are enumerated by the specified wsManClient.
            ///</summary>
            ///<returns>A collection of CIM_RemotePort objects.</returns>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemotePort</implements>
			///</remarks>
			public new static Collection<CIM_RemotePort> Enumerate(IWSManClient client)
			{
				// Enumerates only this class, typed as CIM_RemotePort, and copies the result into
				// a new Collection.
				return new Collection<CIM_RemotePort>(CimBase.Enumerate<CIM_RemotePort>(client));
			}

            ///<summary>
            /// Deletes the CIM_RemotePort instance specified by the client.
            ///</summary>
            ///<param name="client">The WSManClient client instance corresponds.</param>
			/// <remarks>
			///<br/>
			///<implements>CIM_RemotePort</implements>
			///</remarks>
			public new static void Delete(IWSManClient client)
			{
				CimBase.Delete<CIM_RemotePort>(client);
			}
        #endregion
	
	    /// <summary>CimKeys definitions for CIM_RemotePort</summary>
		public new class CimKeys:CIM_RemoteServiceAccessPoint.CimKeys
		{
		#region CimKey Properties
		#endregion
		}
	}
}	
