using System;
using System.Collections.ObjectModel;
using Intel.Manageability;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim;
using Intel.Manageability.WSManagement;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Intel.Manageability.Cim.Typed
{   
	/// <summary>
	/// Typed wrapper over the firmware alarm-clock service, which holds the recurring interval and
	/// the next alarm time and creates alarms through AddAlarm.
	/// </summary>
	[Serializable]
	[XmlRoot("AMT_AlarmClockService", Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService", IsNullable = false)]
	[XmlType(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService")]
	
	public class AMT_AlarmClockService : CIM_Service
	{
		public AMT_AlarmClockService()
		{
		}
		
		/// <summary>
		/// construct a new instance from xml (such as received from Get method)
		/// </summary>
		public AMT_AlarmClockService(String xml) : base(null as IWSManClient)
		{
			Deserialize(xml);
		}
		
		public AMT_AlarmClockService(IWSManClient client) : base(client)
		{
		}
		
		#region Properities
		
		public virtual void RemoveAMTAlarmClockInterval()
		{
			RemoveField("AMTAlarmClockInterval");
		}
		
		//	Description copied from the mof
		//	This property captures the non-zero value of the Alarm Clock’s repeated, recurring interval. This property is
		//	expressed in datetime format, but the date field portion is ignored.
		//	In the following example, the datetime string value is specified as 4 minutes:
		//	00000000000004.000000:00
		public virtual bool AMTAlarmClockIntervalExist
		{
			get
			{
				return ContainsField("AMTAlarmClockInterval");
			}
		}
		
		/// <summary>
		//	This property captures the non-zero value of the Alarm Clock’s repeated, recurring interval. This property is
		//	expressed in datetime format, but the date field portion is ignored.
		//	In the following example, the datetime string value is specified as 4 minutes:
		//	00000000000004.000000:00
		/// </summary>
		[CimField(isKey : false, isMandatory : false)]
		public virtual CimDateTime AMTAlarmClockInterval
		{
			get
			{
				// The getter parses the stored datetime text and throws if the field is absent;
				// check AMTAlarmClockIntervalExist first.
				return CimDateTime.Parse(this["AMTAlarmClockInterval"][0]);
			}
			
			set
			{
				// CimDateTime.ToString gives the form that is sent: the interval as a WS-CIM Interval
				// element holding an xs:duration, such as P0DT0H4M0S for 4 minutes.
				SetOrAddField("AMTAlarmClockInterval", value.ToString());
			}
		}

		public virtual void RemoveNextAMTAlarmTime()
		{
			RemoveField("NextAMTAlarmTime");
		}
		
		//	Description copied from the mof
		//	This property indicates the time at which the next Alarm Clock repetition will occur. The value is the datetime
		//	formatted time, accurate to seconds.
		public virtual bool NextAMTAlarmTimeExist
		{
			get
			{
				return ContainsField("NextAMTAlarmTime");
			}
		}
		
		/// <summary>
		//	This property indicates the time at which the next Alarm Clock repetition will occur. The value is the datetime
		//	formatted time, accurate to seconds.
		/// </summary>
		[CimField(isKey : false, isMandatory : false)]
		public virtual CimDateTime NextAMTAlarmTime
		{
			get
			{
				return CimDateTime.Parse(this["NextAMTAlarmTime"][0]);
			}
			
			set
			{
				SetOrAddField("NextAMTAlarmTime", value.ToString());
			}
		}
		#endregion
		
		
		#region methods

		[Serializable]
		[XmlType(AnonymousType = true), XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService", IsNullable = false)]
		private class AddAlarm_INPUT : CimParams
		{
			public AddAlarm_INPUT(string ns) : base(ns)
			{
			}
			
			/// <summary>
			//	This method adds a new service interface Alarm Clock object each time it is called. This object represents a
			//	new non-volatile Alarm Clock. The Alarm Clock is seconds-accurate, and will take into account daylight saving
			//	time, if appropriate.
			//	ManagedElement::AlarmType is set to 1 (‘Available' or 'Not Triggered')
			// The property StartTime is used as the initial schedule. MonthOfYear and DayOfMonth in StartTime are ignored
			//	The property Interval is used for recurring Alarms.
			//	Interval ontains the datetime inerval format of hh/mm/ss, while ignoring the date field.
			//	The following example specifies an interval of hours, but ignores the date field:
			//	00000000000001.000000:00
			/// </summary>
			[CimField(isKey : false, isMandatory : true)]
			public virtual IPS_AlarmClockOccurrence AlarmTemplate
			{
				set
				{
					// The template is embedded as its inner XML rather than as a reference, so the
					// occurrence's own fields are sent inside the AlarmTemplate element.
					SetOrAddField("AlarmTemplate", value.SerializeInner());
				}
			}
			
		}
		
		[Serializable]
		[XmlType(AnonymousType = true), XmlRoot(Namespace = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService", IsNullable = false)]
		private class AddAlarm_OUTPUT : CimParams
		{
			public AddAlarm_OUTPUT() : base("")
			{
			}
			
			/// <summary>
			//	This method adds a new service interface Alarm Clock object each time it is called. This object represents a
			//	new non-volatile Alarm Clock. The Alarm Clock is seconds-accurate, and will take into account daylight saving
			//	time, if appropriate.
			/// </summary>
			[CimField(isKey : false, isMandatory : false)]
			public virtual CimReference AlarmClock
			{
				get
				{
					// The reply carries the new alarm as an endpoint reference; it is wrapped so
					// callers can address that alarm instance later.
					String xmlnsattribute = GetField("AlarmClock")[0];
					
					return new CimReference("AlarmClock",
					                        "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService", xmlnsattribute);
				}
			}
			
		}

		//	Add a new alarm
		public virtual uint AddAlarm(IPS_AlarmClockOccurrence inAlarmTemplate, out CimReference outAlarmClock)
		{
			
			AddAlarm_INPUT inp = new AddAlarm_INPUT(XmlNamespace);
			// A null template leaves the mandatory AlarmTemplate field unset, so the request is
			// still sent and the firmware decides the outcome through the return code.
			if (inAlarmTemplate != null) inp.AlarmTemplate = inAlarmTemplate;
			AddAlarm_OUTPUT outp = new AddAlarm_OUTPUT();
			uint retVal = Invoke<AddAlarm_INPUT, AddAlarm_OUTPUT>("AddAlarm", inp, out outp);
			
			// outAlarmClock stays null unless the call returned 0 and the reply included
			// AlarmClock.
			outAlarmClock = null;
			if (retVal == 0 && outp.ContainsField("AlarmClock")) outAlarmClock = outp.AlarmClock;
			return retVal;
			
		}
		#endregion
		

		#region enumeration support methods

		/// <summary>
		/// Enumerate objects from device using keys
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AlarmClockService> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
		{
			return new Collection<AMT_AlarmClockService>(CimBase.Enumerate<AMT_AlarmClockService>(client, cimKeys));
		}

		/// <summary>
		/// Enumerate objects from device
		/// </summary>
		/// <param name="client"></param>
		/// <returns></returns>
		public static Collection<AMT_AlarmClockService> Enumerate(IWSManClient client)
		{
			return new Collection<AMT_AlarmClockService>(CimBase.Enumerate<AMT_AlarmClockService>(client));
		}

		public static void Delete(IWSManClient client)
		{
			CimBase.Delete<AMT_AlarmClockService>(client);
		}
		#endregion
		

		 
		public class CimKeys : CIM_Service.CimKeys
		{
			public CimKeys() : base()
			{
			}
		}
	}
	
}
