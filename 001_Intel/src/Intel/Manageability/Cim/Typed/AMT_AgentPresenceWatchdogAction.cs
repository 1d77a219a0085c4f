using System;
using System.Collections.ObjectModel;
using Intel.Manageability;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim;
using Intel.Manageability.WSManagement;
using System.Xml.Serialization;
using System.Globalization;
using System.ComponentModel;

namespace Intel.Manageability.Cim.Typed
{   
	/// <summary>
	/// Typed wrapper over the firmware watchdog policy action; each property reads or writes a
	/// named string field, so a property that is read while its field is absent fails rather than
	/// defaulting.
	/// </summary>
	[Serializable]
	[XmlRoot("AMT_AgentPresenceWatchdogAction", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdogAction", IsNullable = false)]
	[XmlType(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdogAction")]
	
	public class AMT_AgentPresenceWatchdogAction : CIM_PolicyAction
	{
		public AMT_AgentPresenceWatchdogAction()
		{
		}
		
		/// <summary>
		/// construct a new instance from xml (such as received from Get method)
		/// </summary>
		public AMT_AgentPresenceWatchdogAction(String xml) : base(null as IWSManClient)
		{
			// The client is null here, so the instance only carries the parsed fields and cannot
			// invoke firmware methods until a client is supplied.
			Deserialize(xml);
		}
		
		public AMT_AgentPresenceWatchdogAction(IWSManClient client) : base(client)
		{
		}
		
		
		#region Properities
		
		public virtual void RemoveActionSd()
		{
			RemoveField("ActionSd");
		}
		
		//	Description copied from the mof
		//	This property specifies the duration, in milliseconds, that Intel(R) AMT waits for a Heartbeat message when
		//	detecting a potential Intel(R) ME error condition.s
		public virtual bool ActionSdExist
		{
			get
			{
				return ContainsField("ActionSd");
			}
		}
		
		/// <summary>
		//	This property specifies the duration, in milliseconds, that Intel(R) AMT waits for a Heartbeat message when
		//	detecting a potential Intel(R) ME error condition.s
		/// </summary>
		[CimField(isKey : false, isMandatory : false)]
		public virtual ushort ActionSd
		{
			get
			{
				// Parsed with the invariant culture to match the setter; a value outside 0 to
				// 65535 or a missing field makes the getter throw.
				return ushort.Parse(this["ActionSd"][0], CultureInfo.InvariantCulture);
			}
			
			set
			{
				SetOrAddField("ActionSd", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		public virtual void RemoveEventOnTransition()
		{
			RemoveField("EventOnTransition");
		}
		
		//	Description copied from the mof
		//	This property determines whether the action can return an event when the heartbeat missed.
		public virtual bool EventOnTransitionExist
		{
			get
			{
				return ContainsField("EventOnTransition");
			}
		}
		
		/// <summary>
		//	This property determines whether the action can return an event when the heartbeat missed.
		/// </summary>
		[CimField(isKey : false, isMandatory : false)]
		public virtual bool EventOnTransition
		{
			get
			{
				// bool.Parse ignores case, so the lowercase text written by the setter and the
				// firmware's own "true"/"false" both parse back.
				return bool.Parse(this["EventOnTransition"][0]);
			}
			
			set
			{
				// Lowercase text is written because the field travels as an XML boolean, where
				// "True" as produced by bool.ToString is not the canonical form.
				SetOrAddField("EventOnTransition", value.ToString().ToLower(CultureInfo.InvariantCulture));
			}
		}
		#endregion
		
		
		#region methods

		[Serializable]
		[XmlType(AnonymousType = true), XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdogAction", IsNullable = false)]
		private class GetActionEac_INPUT : CimParams
		{
			public GetActionEac_INPUT(string ns) : base(ns)
			{
			}
		}
		
		[Serializable]
		[XmlType(AnonymousType = true), XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AgentPresenceWatchdogAction", IsNullable = false)]
		private class GetActionEac_OUTPUT : CimParams
		{
			public GetActionEac_OUTPUT() : base("")
			{
			}

			/// <summary>
			//	THis property determine whether CIM_ActionEvent instances will be created when the policy action is triggered
			/// </summary>
			[CimField(isKey : false, isMandatory : false)]
			public virtual bool ActionEac
			{
				get
				{
					// Only reached after the caller has checked that the field exists, because the
					// indexer has no value to return for an absent field.
					return bool.Parse(this["ActionEac"][0]);
				}
			}
		}
		
		//	get the value of ActionEac property
		public virtual uint GetActionEac(out Boolean outActionEac)
		{
			
			GetActionEac_INPUT inp = new GetActionEac_INPUT(XmlNamespace);
			GetActionEac_OUTPUT outp = new GetActionEac_OUTPUT();
			uint retVal = Invoke<GetActionEac_INPUT, GetActionEac_OUTPUT>("GetActionEac", inp, out outp);
			
			// The out value is false both on a nonzero return code and when the reply omits
			// ActionEac, so callers must check the return code to tell "false" from "not
			// reported".
			outActionEac = false;
			if (retVal == 0 && outp.ContainsField("ActionEac")) outActionEac = outp.ActionEac;
			return retVal;
			
		}
		#endregion
		

		#region enumeration support methods

		/// <summary>
		/// Enumerate objects from device using keys
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AgentPresenceWatchdogAction> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			return new Collection<AMT_AgentPresenceWatchdogAction>(CimBase.Enumerate<AMT_AgentPresenceWatchdogAction>(client, cimKeys));
		}

		/// <summary>
		/// Enumerate objects from device
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AgentPresenceWatchdogAction> Enumerate(IWSManClient client)
		{
			return new Collection<AMT_AgentPresenceWatchdogAction>(CimBase.Enumerate<AMT_AgentPresenceWatchdogAction>(client));
		}

		public static void Delete(IWSManClient client)
		{
			CimBase.Delete<AMT_AgentPresenceWatchdogAction>(client);
		}
		#endregion
		

		 
		public class CimKeys : CIM_PolicyAction.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
	
}
