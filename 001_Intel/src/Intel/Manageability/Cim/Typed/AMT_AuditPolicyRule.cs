/*
 * Maps the AMT_AuditPolicyRule CIM class, derived from CIM_PolicyRule, onto two multi-valued uint
 * properties and two method wrappers. The properties convert between uint arrays and the string
 * arrays kept in the field store through CimTypesUtils. SetAuditPolicy sends scalar arguments and
 * SetAuditPolicyBulk sends arrays. Both put only non-null arguments into a private _INPUT object,
 * call the inherited Invoke and return its code, since neither output object has fields. Static
 * Enumerate and Delete pass straight through to CimBase.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Globalization;
using Intel.Manageability;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;

namespace Intel.Manageability.Cim.Typed
{
	/**
	 * Description: AMT_AuditPolicyRule Class that implements the CIM Object AMT_AuditPolicyRule
	 */
	[Serializable] [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditPolicyRule")] 
    [XmlRootAttribute("AMT_AuditPolicyRule", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditPolicyRule", IsNullable = false)]
	public class AMT_AuditPolicyRule: CIM_PolicyRule
	{	
		#region Contructor(s)
		/**
         * Default Constructor
		 */	
		public AMT_AuditPolicyRule(){}
		
        /**
         * Constructor that accepts an XML string
		 * @param xml XML string used to construct object
		 */	
		public AMT_AuditPolicyRule(string xml):base((IWSManClient)null){Deserialize(xml);}
		
        /**
         * Constructor that accepts an IWSManClient stack
         * @param client WSMan stack used to communicate with device
		 */	
		public AMT_AuditPolicyRule(IWSManClient client):base(client){}
		#endregion
		
		#region Properties
		/// <summary>
		/// AuditApplicationEventID
		/// </summary>
        [CimField(false,true)]
		public virtual uint[] AuditApplicationEventID
		{
			get 
			{
				// The whole string array of the field is converted, not just its first element, so
				// every stored event ID comes back.
				string[] retValue = this["AuditApplicationEventID"];
                return CimTypesUtils.StringArrayToArray<uint>(retValue);
			}
            set
			{
                // Writes one string per array element under the single field name.
                string[] values = CimTypesUtils.ArrayToStringArray<uint>(value);
				SetOrAddField("AuditApplicationEventID", values);
			}
		}
		
		/// <summary>
		/// PolicyType
		/// </summary>
        [CimField(false,true)]
		public virtual uint[] PolicyType
		{
			get 
			{
				// PolicyType uses the same array conversion as AuditApplicationEventID.
				string[] retValue = this["PolicyType"];
                return CimTypesUtils.StringArrayToArray<uint>(retValue);
			}
            set
			{
                string[] values = CimTypesUtils.ArrayToStringArray<uint>(value);
				SetOrAddField("PolicyType", values);
			}
		}
		
		#endregion
		
		#region Methods
			
		#region ForLaterUse
		
		/// <summary>
		/// Request /Response object for SetAuditPolicy
		/// </summary>
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditPolicyRule", IsNullable = false)]
		private class SetAuditPolicy_INPUT: CimParams
		{
			[CimField(false,true)]
			public virtual bool Enable
			{
                // bool.ToString gives "True" or "False"; lowercasing with the invariant culture
                // sends "true" or "false", the XML boolean form.
                set { SetOrAddField("Enable", value.ToString().ToLower(CultureInfo.InvariantCulture)); }
			}
			[CimField(false,true)]
			public virtual ushort AuditedAppID
			{
                // ushort arguments are formatted with the invariant culture, e.g. 42 becomes "42".
                set { SetOrAddField("AuditedAppID", value.ToString(CultureInfo.InvariantCulture)); }
			}
			[CimField(false,true)]
			public virtual ushort EventID
			{
                set { SetOrAddField("EventID", value.ToString(CultureInfo.InvariantCulture)); }
			}
			[CimField(false,false)]
			public virtual uint PolicyType
			{
                // PolicyType is a uint while AuditedAppID and EventID are ushort, so callers can
                // pass 0 to 4294967295 here but only 0 to 65535 for those two.
                set { SetOrAddField("PolicyType", value.ToString(CultureInfo.InvariantCulture)); }
			}
        
			public SetAuditPolicy_INPUT(string ns):base(ns){}
		}
		
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditPolicyRule", IsNullable = false)]
		private class SetAuditPolicy_OUTPUT: CimParams
		{
			
			/// <summary>
			/// No response fields are declared, so this object carries nothing back to the caller.
			/// </summary>
			public SetAuditPolicy_OUTPUT():base(""){}
		}
			
		#endregion
		
		
		#region ForLaterUse
		
		/// <summary>
		/// Request /Response object for SetAuditPolicyBulk
		/// </summary>
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditPolicyRule", IsNullable = false)]
		private class SetAuditPolicyBulk_INPUT: CimParams
		{
			[CimField(false,true)]
			public virtual bool[] Enable
			{
				// Each flag becomes its own lowercase element, so [true, false] is sent as "true"
				// and "false" under one Enable field.
				set
				{
					List<string> values = new List<string>();
					foreach (bool v in value)
					{
						values.Add(v.ToString().ToLower(CultureInfo.InvariantCulture));
					}
					SetOrAddField("Enable", values.ToArray());
				}
			}
			[CimField(false,true)]
			public virtual ushort[] AuditedAppID
			{
				set
				{
					// Elements are added in array order, so the stored list keeps the caller's
					// ordering.
					List<string> values = new List<string>();
					foreach (ushort v in value)
					{
						values.Add(v.ToString(CultureInfo.InvariantCulture));
					}
					SetOrAddField("AuditedAppID", values.ToArray());
				}
			}
			[CimField(false,true)]
			public virtual ushort[] EventID
			{
				set
				{
					List<string> values = new List<string>();
					foreach (ushort v in value)
					{
						values.Add(v.ToString(CultureInfo.InvariantCulture));
					}
					SetOrAddField("EventID", values.ToArray());
				}
			}
			[CimField(false,true)]
			public virtual uint[] PolicyType
			{
				set
				{
					// Same per-element formatting as the ushort arrays, widened to uint.
					List<string> values = new List<string>();
					foreach (uint v in value)
					{
						values.Add(v.ToString(CultureInfo.InvariantCulture));
					}
					SetOrAddField("PolicyType", values.ToArray());
				}
			}
        
			public SetAuditPolicyBulk_INPUT(string ns):base(ns){}
		}
		
		[Serializable] [XmlTypeAttribute(AnonymousType = true)]
		[XmlRootAttribute(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AuditPolicyRule", IsNullable = false)]
		private class SetAuditPolicyBulk_OUTPUT: CimParams
		{
			
			public SetAuditPolicyBulk_OUTPUT():base(""){}
		}
			
		#endregion
		
		#region New "CreateInstance"

        /**
         * Method that returns a collection of AMT_AuditPolicyRule instances
         * @param client IWSManClient object used to communicate with device
		 */	
        public static Collection<AMT_AuditPolicyRule> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // The keys narrow which policy rules are enumerated; the list is wrapped in a
            // Collection for the public return type.
            List<AMT_AuditPolicyRule> AMT_AuditPolicyRuleList = CimBase.Enumerate<AMT_AuditPolicyRule>(client, cimKeys);
            Collection<AMT_AuditPolicyRule> AMT_AuditPolicyRuleCollection = new Collection<AMT_AuditPolicyRule>(AMT_AuditPolicyRuleList);
            return AMT_AuditPolicyRuleCollection;
        }

        /**
         * Method that returns a collection of AMT_AuditPolicyRule instances
         * @param client IWSManClient object used to communicate with device
		 */	
        public static Collection<AMT_AuditPolicyRule> Enumerate(IWSManClient client)
        {
            List<AMT_AuditPolicyRule> AMT_AuditPolicyRuleList = CimBase.Enumerate<AMT_AuditPolicyRule>(client);
            Collection<AMT_AuditPolicyRule> AMT_AuditPolicyRuleCollection = new Collection<AMT_AuditPolicyRule>(AMT_AuditPolicyRuleList);
            return AMT_AuditPolicyRuleCollection;
        }

        /*
         * Method that deletes an instance of AMT_AuditPolicyRule
         * @param client IWSManClient object used to communicate with device (no return value)
		 */	
        public static void Delete(IWSManClient client)
        {
            // Delete is generic on this type and takes only the client, with no keys.
            CimBase.Delete<AMT_AuditPolicyRule>(client);
        }
	    #endregion

		
		#region existing "Invoke" overloaded method
		
		/**
		 * Method :SetAuditPolicy type ANYTHING
		 */
        public virtual uint SetAuditPolicy(bool? inEnable, ushort? inAuditedAppID, ushort? inEventID, uint? inPolicyType)
		{
            // Null arguments are left out of the request instead of being sent as false or 0;
            // SetAuditPolicy(true, 5, 7, null) sends Enable "true", AuditedAppID "5" and EventID
            // "7" only.
            SetAuditPolicy_INPUT i = new SetAuditPolicy_INPUT(XmlNamespace);
            if (inEnable != null)
			{
                i.Enable = (bool)inEnable;
			}
            if (inAuditedAppID != null)
			{
                i.AuditedAppID = (ushort)inAuditedAppID;
			}
            if (inEventID != null)
			{
                i.EventID = (ushort)inEventID;
			}
            if (inPolicyType != null)
			{
                i.PolicyType = (uint)inPolicyType;
			}
            SetAuditPolicy_OUTPUT o = new SetAuditPolicy_OUTPUT();
            // rc is returned as is, and nothing is read from the output object.
            uint rc = Invoke<SetAuditPolicy_INPUT, SetAuditPolicy_OUTPUT>("SetAuditPolicy", i, out o);
			return rc;
		}
		/**
		 * Method :SetAuditPolicyBulk type ANYTHING
		 */
        public virtual uint SetAuditPolicyBulk(bool[] inEnable, ushort[] inAuditedAppID, ushort[] inEventID, uint[] inPolicyType)
		{
            // The setters iterate their arrays, so these null checks both avoid a
            // NullReferenceException and omit that argument from the request.
            SetAuditPolicyBulk_INPUT i = new SetAuditPolicyBulk_INPUT(XmlNamespace);
            if (inEnable != null)
			{
                i.Enable = (bool[])inEnable;
			}
            if (inAuditedAppID != null)
			{
                i.AuditedAppID = (ushort[])inAuditedAppID;
			}
            if (inEventID != null)
			{
                i.EventID = (ushort[])inEventID;
			}
            if (inPolicyType != null)
			{
                i.PolicyType = (uint[])inPolicyType;
			}
            SetAuditPolicyBulk_OUTPUT o = new SetAuditPolicyBulk_OUTPUT();
            // As with SetAuditPolicy, the return code is the only result, with 0 treated elsewhere
            // in these wrappers as success.
            uint rc = Invoke<SetAuditPolicyBulk_INPUT, SetAuditPolicyBulk_OUTPUT>("SetAuditPolicyBulk", i, out o);
			return rc;
		}
		#endregion
		#endregion
		
		/// <summary>
		/// Class used to support keys for the AMT_AuditPolicyRule Class
		/// </summary>
		public new class CimKeys : CIM_PolicyRule.CimKeys
		{
        }
    }
}
