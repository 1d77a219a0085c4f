using System;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Intel.Manageability.Cim.Typed
{
	///<summary>
	///CIM class CIM_AbstractIndicationSubscription
	///<p>Section/Subsection: 7.25</p>
	///</summary>
	[Serializable]
	[XmlType( Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_AbstractIndicationSubscription" )]
	[XmlRoot("CIM_AbstractIndicationSubscription", IsNullable=false, Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_AbstractIndicationSubscription")]
	public class CIM_AbstractIndicationSubscription : CimBase
	{
		public CIM_AbstractIndicationSubscription() : base()
		{
		}

		/// <summary>
		/// Deserializes with no client attached; the instance can only be inspected or changed
		/// locally until it has one.
		/// </summary>
		public CIM_AbstractIndicationSubscription( String xml ) : base( (IWSManClient)null )
		{
			this.Deserialize(xml);
		}

		public CIM_AbstractIndicationSubscription( IWSManClient client ) : base( client )
		{
		}

		///<summary>
		///Removes the field FailureTriggerTimeInterval.
		///<p>An optional Interval to wait after an indication delivery failure (or failed retry attempt) before trying to create a new indication delivery instance.  If this is null, 30 seconds is used as the default.  </p>
		///</summary>
		public virtual void RemoveFailureTriggerTimeInterval()
		{
			RemoveField("FailureTriggerTimeInterval");
		}

		/// <summary>
		/// Idicates if the field 'FailureTriggerTimeInterval' exists in the datamodel
		///An optional Interval to wait after an indication delivery failure (or failed retry attempt) before trying to create a new indication delivery instance.  If this is null, 30 seconds is used as the default.  
		/// </summary>
		public virtual bool FailureTriggerTimeIntervalExist
		{
			get
			{
				return ContainsField("FailureTriggerTimeInterval");
			}
		}

		[CimField (false, false)]
		public virtual UInt64 FailureTriggerTimeInterval
		{
			get
			{
				string[] __array = this["FailureTriggerTimeInterval"];
				// The value is parsed with the invariant culture as UInt64; a missing field or
				// non-numeric text fails here. Per the description, an absent value means the 30
				// second default applies, so check FailureTriggerTimeIntervalExist rather than
				// reading.
				return UInt64.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("FailureTriggerTimeInterval", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Marked as a key field (first CimField flag true); together with Handler it identifies
		/// the subscription. There is no Remove or Exist member for it, so it is expected to be
		/// present.
		/// </summary>
		[CimField (true, false)]
		public virtual CimReference Filter
		{
			get
			{
				string __val = GetField("Filter")[0];
				// Rebuilt as a reference named "Filter" in this instance's namespace from the
				// stored XML.
				return new CimReference("Filter",this.XmlNamespace,__val);
			}
			set
			{
				// Stored with Serialize(false) as a property value; the CimKeys version of this
				// key uses Serialize(true) for selector use.
				SetOrAddField("Filter", value.Serialize(false));
			}
		}

		[CimField (true, false)]
		public virtual CimReference Handler
		{
			get
			{
				string __val = GetField("Handler")[0];
				return new CimReference("Handler",this.XmlNamespace,__val);
			}
			set
			{
				SetOrAddField("Handler", value.Serialize(false));
			}
		}

		///<summary>
		///Removes the field OnFatalErrorPolicy.
		///<p>An enumerated value that describes the action that the indication provider is to take when an indication subscription is in the Fail state and an error is encountered.</p>
		///</summary>
		public virtual void RemoveOnFatalErrorPolicy()
		{
			RemoveField("OnFatalErrorPolicy");
		}

		/// <summary>
		/// Idicates if the field 'OnFatalErrorPolicy' exists in the datamodel
		///An enumerated value that describes the action that the indication provider is to take when an indication subscription is in the Fail state and an error is encountered.
		/// </summary>
		public virtual bool OnFatalErrorPolicyExist
		{
			get
			{
				return ContainsField("OnFatalErrorPolicy");
			}
		}

		[CimField (false, false)]
		public virtual UInt16 OnFatalErrorPolicy
		{
			get
			{
				string[] __array = this["OnFatalErrorPolicy"];
				// Parsed as UInt16, so values above 65535 or negative text make Parse throw.
				return UInt16.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("OnFatalErrorPolicy", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field OtherOnFatalErrorPolicy.
		///<p>String value describing a vendor-specific policy.  This property shall have a value properly qualified with the CIM Naming contracts defined in DSP 0223.</p>
		///</summary>
		public virtual void RemoveOtherOnFatalErrorPolicy()
		{
			RemoveField("OtherOnFatalErrorPolicy");
		}

		/// <summary>
		/// Idicates if the field 'OtherOnFatalErrorPolicy' exists in the datamodel
		///String value describing a vendor-specific policy.  This property shall have a value properly qualified with the CIM Naming contracts defined in DSP 0223.
		/// </summary>
		public virtual bool OtherOnFatalErrorPolicyExist
		{
			get
			{
				return ContainsField("OtherOnFatalErrorPolicy");
			}
		}

		[CimField (false, false)]
		public virtual string OtherOnFatalErrorPolicy
		{
			get
			{
				// Only meaningful alongside OnFatalErrorPolicy set to a vendor-specific value;
				// reading it while absent goes through GetField with no value present.
				return GetField("OtherOnFatalErrorPolicy")[0];
			}
			set
			{
				SetOrAddField("OtherOnFatalErrorPolicy", value);
			}
		}

		///<summary>
		///Removes the field OtherRepeatNotificationPolicy.
		///<p>String value describing a vendor - specific policy.  This property shall have a value properly qualified with the CIM Naming contracts defined in DSP 0223.</p>
		///</summary>
		public virtual void RemoveOtherRepeatNotificationPolicy()
		{
			RemoveField("OtherRepeatNotificationPolicy");
		}

		/// <summary>
		/// Idicates if the field 'OtherRepeatNotificationPolicy' exists in the datamodel
		///String value describing a vendor - specific policy.  This property shall have a value properly qualified with the CIM Naming contracts defined in DSP 0223.
		/// </summary>
		public virtual bool OtherRepeatNotificationPolicyExist
		{
			get
			{
				return ContainsField("OtherRepeatNotificationPolicy");
			}
		}

		[CimField (false, false)]
		public virtual string OtherRepeatNotificationPolicy
		{
			get
			{
				return GetField("OtherRepeatNotificationPolicy")[0];
			}
			set
			{
				SetOrAddField("OtherRepeatNotificationPolicy", value);
			}
		}

		///<summary>
		///Removes the field OtherSubscriptionState.
		///<p>The String describing "Other" state when the SubscriptionState is 0 (Unknown)</p>
		///</summary>
		public virtual void RemoveOtherSubscriptionState()
		{
			RemoveField("OtherSubscriptionState");
		}

		/// <summary>
		/// Idicates if the field 'OtherSubscriptionState' exists in the datamodel
		///The String describing "Other" state when the SubscriptionState is 0 (Unknown)
		/// </summary>
		public virtual bool OtherSubscriptionStateExist
		{
			get
			{
				return ContainsField("OtherSubscriptionState");
			}
		}

		[CimField (false, false)]
		public virtual string OtherSubscriptionState
		{
			get
			{
				// Per the description, only meaningful when SubscriptionState is 0.
				return GetField("OtherSubscriptionState")[0];
			}
			set
			{
				SetOrAddField("OtherSubscriptionState", value);
			}
		}

		///<summary>
		///Removes the field RepeatNotificationCount.
		///<p>The number of times a notification is repeated after an initial indication delivery fails.  This count does not apply to retries based upon time-outs (Send gets no response), which might be unlimited.</p>
		///</summary>
		public virtual void RemoveRepeatNotificationCount()
		{
			RemoveField("RepeatNotificationCount");
		}

		/// <summary>
		/// Idicates if the field 'RepeatNotificationCount' exists in the datamodel
		///The number of times a notification is repeated after an initial indication delivery fails.  This count does not apply to retries based upon time-outs (Send gets no response), which might be unlimited.
		/// </summary>
		public virtual bool RepeatNotificationCountExist
		{
			get
			{
				return ContainsField("RepeatNotificationCount");
			}
		}

		[CimField (false, false)]
		public virtual UInt16 RepeatNotificationCount
		{
			get
			{
				string[] __array = this["RepeatNotificationCount"];
				// UInt16 caps the repeat count at 65535.
				return UInt16.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("RepeatNotificationCount", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field RepeatNotificationGap.
		///<p>Time gap between retries of indication deliveries after a failure to deliver an indication.</p>
		///</summary>
		public virtual void RemoveRepeatNotificationGap()
		{
			RemoveField("RepeatNotificationGap");
		}

		/// <summary>
		/// Idicates if the field 'RepeatNotificationGap' exists in the datamodel
		///Time gap between retries of indication deliveries after a failure to deliver an indication.
		/// </summary>
		public virtual bool RepeatNotificationGapExist
		{
			get
			{
				return ContainsField("RepeatNotificationGap");
			}
		}

		[CimField (false, false)]
		public virtual UInt64 RepeatNotificationGap
		{
			get
			{
				string[] __array = this["RepeatNotificationGap"];
				// UInt64, so very large gaps can be stored.
				return UInt64.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("RepeatNotificationGap", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field RepeatNotificationInterval.
		///<p>Interval (between retries) to be used with the Retry Until Time policy</p>
		///</summary>
		public virtual void RemoveRepeatNotificationInterval()
		{
			RemoveField("RepeatNotificationInterval");
		}

		/// <summary>
		/// Idicates if the field 'RepeatNotificationInterval' exists in the datamodel
		///Interval (between retries) to be used with the Retry Until Time policy
		/// </summary>
		public virtual bool RepeatNotificationIntervalExist
		{
			get
			{
				return ContainsField("RepeatNotificationInterval");
			}
		}

		[CimField (false, false)]
		public virtual UInt64 RepeatNotificationInterval
		{
			get
			{
				string[] __array = this["RepeatNotificationInterval"];
				return UInt64.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("RepeatNotificationInterval", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field RepeatNotificationPolicy.
		///<p>An enumerated value that describes the action the indication provider is to take when an indiction delivery failure occurs.  Indication delivery failures are not related to Filter Query errors.</p>
		///</summary>
		public virtual void RemoveRepeatNotificationPolicy()
		{
			RemoveField("RepeatNotificationPolicy");
		}

		/// <summary>
		/// Idicates if the field 'RepeatNotificationPolicy' exists in the datamodel
		///An enumerated value that describes the action the indication provider is to take when an indiction delivery failure occurs.  Indication delivery failures are not related to Filter Query errors.
		/// </summary>
		public virtual bool RepeatNotificationPolicyExist
		{
			get
			{
				return ContainsField("RepeatNotificationPolicy");
			}
		}

		[CimField (false, false)]
		public virtual UInt16 RepeatNotificationPolicy
		{
			get
			{
				string[] __array = this["RepeatNotificationPolicy"];
				return UInt16.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("RepeatNotificationPolicy", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field SubscriptionDuration.
		///<p>The duration of the subscription.</p>
		///</summary>
		public virtual void RemoveSubscriptionDuration()
		{
			RemoveField("SubscriptionDuration");
		}

		/// <summary>
		/// Idicates if the field 'SubscriptionDuration' exists in the datamodel
		///The duration of the subscription.
		/// </summary>
		public virtual bool SubscriptionDurationExist
		{
			get
			{
				return ContainsField("SubscriptionDuration");
			}
		}

		[CimField (false, false)]
		public virtual UInt64 SubscriptionDuration
		{
			get
			{
				string[] __array = this["SubscriptionDuration"];
				// Per the description, SubscriptionTimeRemaining is derived from this value and
				// SubscriptionStartTime. For example, a 3600 duration with 600 seconds elapsed
				// leaves 2400.
				return UInt64.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("SubscriptionDuration", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field SubscriptionStartTime.
		///<p>The time at which the filter became active (or inactive, if it is currently inactive).  If SubscriptionStartTime is set to a time in the future, SubscriptionState shall reflect that the filter is inactive.</p>
		///</summary>
		public virtual void RemoveSubscriptionStartTime()
		{
			RemoveField("SubscriptionStartTime");
		}

		/// <summary>
		/// Idicates if the field 'SubscriptionStartTime' exists in the datamodel
		///The time at which the filter became active (or inactive, if it is currently inactive).  If SubscriptionStartTime is set to a time in the future, SubscriptionState shall reflect that the filter is inactive.
		/// </summary>
		public virtual bool SubscriptionStartTimeExist
		{
			get
			{
				return ContainsField("SubscriptionStartTime");
			}
		}

		[CimField (false, false)]
		public virtual CimDateTime SubscriptionStartTime
		{
			get
			{
				string[] __array = this["SubscriptionStartTime"];
				// CimDateTime.Parse handles the CIM datetime text form; the setter writes it back
				// with ToString so the value round-trips.
				return CimDateTime.Parse(__array[0]);
			}
			set
			{
				SetOrAddField("SubscriptionStartTime", value.ToString());
			}
		}

		///<summary>
		///Removes the field SubscriptionState.
		///<p>An enumerated value that describes the state (or substate) of the filter or handler.</p>
		///</summary>
		public virtual void RemoveSubscriptionState()
		{
			RemoveField("SubscriptionState");
		}

		/// <summary>
		/// Idicates if the field 'SubscriptionState' exists in the datamodel
		///An enumerated value that describes the state (or substate) of the filter or handler.
		/// </summary>
		public virtual bool SubscriptionStateExist
		{
			get
			{
				return ContainsField("SubscriptionState");
			}
		}

		[CimField (false, false)]
		public virtual UInt16 SubscriptionState
		{
			get
			{
				string[] __array = this["SubscriptionState"];
				return UInt16.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				// Per the description, the state becomes 6 (Inactive) once SubscriptionDuration
				// has elapsed, and 0 pairs with OtherSubscriptionState.
				SetOrAddField("SubscriptionState", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field SubscriptionTimeRemaining.
		///<p>The time remaining until the end of the subscription.  After the number of seconds specified by SubscriptionDuration has expired, SubscriptionState shall be set to 6 (Inactive). Note that this time quantitiy shall be computed on the basis of the difference, at the time of evaluation, between SubscriptionDuration and the elapsed time since SubscriptionStartTime.</p>
		///</summary>
		public virtual void RemoveSubscriptionTimeRemaining()
		{
			RemoveField("SubscriptionTimeRemaining");
		}

		/// <summary>
		/// Idicates if the field 'SubscriptionTimeRemaining' exists in the datamodel
		///The time remaining until the end of the subscription.  After the number of seconds specified by SubscriptionDuration has expired, SubscriptionState shall be set to 6 (Inactive). Note that this time quantitiy shall be computed on the basis of the difference, at the time of evaluation, between SubscriptionDuration and the elapsed time since SubscriptionStartTime.
		/// </summary>
		public virtual bool SubscriptionTimeRemainingExist
		{
			get
			{
				return ContainsField("SubscriptionTimeRemaining");
			}
		}

		[CimField (false, false)]
		public virtual UInt64 SubscriptionTimeRemaining
		{
			get
			{
				string[] __array = this["SubscriptionTimeRemaining"];
				// Per the description, this is evaluated when read, so a stored value goes stale.
				// It is duration minus elapsed time; for example, 100 with 40 elapsed gives 60.
				return UInt64.Parse( __array[0] ,CultureInfo.InvariantCulture);
			}
			set
			{
				SetOrAddField("SubscriptionTimeRemaining", value.ToString(CultureInfo.InvariantCulture));
			}
		}

		///<summary>
		///Removes the field TimeOfLastStateChange.
		///<p>Time of last state change for the subscription.  That is, the last time there was a change to the SubscriptionState for the subscription.</p>
		///</summary>
		public virtual void RemoveTimeOfLastStateChange()
		{
			RemoveField("TimeOfLastStateChange");
		}

		/// <summary>
		/// Idicates if the field 'TimeOfLastStateChange' exists in the datamodel
		///Time of last state change for the subscription.  That is, the last time there was a change to the SubscriptionState for the subscription.
		/// </summary>
		public virtual bool TimeOfLastStateChangeExist
		{
			get
			{
				return ContainsField("TimeOfLastStateChange");
			}
		}

		[CimField (false, false)]
		public virtual CimDateTime TimeOfLastStateChange
		{
			get
			{
				string[] __array = this["TimeOfLastStateChange"];
				return CimDateTime.Parse(__array[0]);
			}
			set
			{
				SetOrAddField("TimeOfLastStateChange", value.ToString());
			}
		}

		public static new Collection<CIM_AbstractIndicationSubscription> Enumerate( IWSManClient client, CimBase.CimKeys cimKeys )
		{
			return new Collection<CIM_AbstractIndicationSubscription>(CimBase.Enumerate<CIM_AbstractIndicationSubscription>( client, cimKeys ));
		}

		public static new Collection<CIM_AbstractIndicationSubscription> Enumerate( IWSManClient client )
		{
			return new Collection<CIM_AbstractIndicationSubscription>(CimBase.Enumerate<CIM_AbstractIndicationSubscription>( client ));
		}

		public static void Delete( IWSManClient client )
		{
			CimBase.Delete<CIM_AbstractIndicationSubscription>( client );
		}

		/// <summary>
		/// Key selectors for finding a subscription: the Filter and Handler references together.
		/// </summary>
		public new class CimKeys : CimBase.CimKeys
		{
			public virtual CimReference Filter
			{
				get
				{
					// GetKey returns serialized XML, which is turned back into a reference. An
					// absent key fails in Deserialize.
					return CimReference.Deserialize(GetKey("Filter"));
				}
				set
				{
					// Serialize(true) produces the form used as a selector key, unlike the
					// Serialize(false) used for the property values.
					SetOrAddKey("Filter",value.Serialize(true));
				}
			}

			public virtual CimReference Handler
			{
				get
				{
					return CimReference.Deserialize(GetKey("Handler"));
				}
				set
				{
					SetOrAddKey("Handler",value.Serialize(true));
				}
			}

			public CimKeys() : base()
			{
			}
		}
	}
}
