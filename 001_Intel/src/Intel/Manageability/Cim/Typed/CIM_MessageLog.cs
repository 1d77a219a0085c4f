/*
 * Wraps one CIM_MessageLog instance as a typed object whose properties convert between the
 * inherited string-valued fields and ushort, ulong, byte, bool, string, array and CimDateTime
 * values, using invariant-culture text for the numeric ones. Each log method fills a private
 * _INPUT parameter object with only the arguments that are not null. It then passes that object to
 * the inherited Invoke under a literal method name and copies fields from the matching _OUTPUT
 * object only when the returned code is 0. Iteration identifiers flow between these calls as plain
 * strings. The nested CimKeys class and the static Enumerate and Delete methods forward to
 * CimBase.
 */
namespace Intel.Manageability.Cim.Typed
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Globalization;
    using Intel.Manageability;
    using Intel.Manageability.WSManagement;
    using Intel.Manageability.Cim.Untyped;
    
    
    /// <summary>
    /// Serializes as the CIM_MessageLog root element in the CIM schema namespace and derives from
    /// CIM_Log, overriding its Name and OverwritePolicy members. The class declares no fields of
    /// its own. Every property and method works through inherited members: the indexer, GetField,
    /// SetOrAddField, RemoveField, ContainsField, Invoke and XmlNamespace.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog")]
    [System.Xml.Serialization.XmlRootAttribute("CIM_MessageLog", Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
    public class CIM_MessageLog : CIM_Log
    {
        
        /// <summary>
        /// Creates an instance of the CIM_MessageLog class from XML.
        /// </summary>
        /// <param name="xml">String of XML to create the instance from.</param>
        public CIM_MessageLog(string xml)
            : base(null as IWSManClient)
        {
            // Runs after the base has been built with a null IWSManClient, so this instance's
            // fields come only from the supplied XML. Per the Enumerate summary below, an object
            // without a client cannot be updated, deleted or have methods executed, so this
            // constructor suits reading values already in hand.
            Deserialize(xml);
        }
    
        /// <summary>
        /// Creates an instance of the CIM_MessageLog class.
        /// </summary>
        public CIM_MessageLog() : base()
        {
        }
    
        /// <summary>
        /// Creates an instance of the CIM_MessageLog class.
        /// </summary>
        /// <param name="client">Management client to create CIM_MessageLog object from.</param>
        public CIM_MessageLog(IWSManClient client)
            : base(client)
        {
        }
    
        /// <summary>
        /// Removes the Capabilities field from XML. 
        /// </summary>
        public virtual void RemoveCapabilities()
        {
            // Every Remove method, Exist property and typed property of one field uses the same
            // literal field name. Renaming the string in only one of the three would make removal,
            // the existence test and the property address different fields.
            this.RemoveField(@"Capabilities");
        }

        /// <summary>
        /// Returns true if the Capabilities field exists. 
        /// </summary>
        public virtual bool CapabilitiesExist
        {
            get
            {
                // Callers can test this before reading Capabilities, because the getter below
                // converts whatever the field holds and has no presence check of its own.
                return this.ContainsField(@"Capabilities");
            }
        }
        
        /// <summary>
        /// Gets or sets the Capabilities field.
        /// </summary>
        [CimField(false, false)]
        public virtual ushort[] Capabilities
        {
            get
            {
                // Converts all stored values as one batch through CimTypesUtils.StringArrayToArray
                // with ushort as the element type. Unlike the scalar properties below, no [0]
                // index is taken, so every stored string becomes an array element rather than only
                // the first.
                return Intel.Manageability.Cim.CimTypesUtils.StringArrayToArray<ushort>(this[@"Capabilities"]);
            }
            set
            {
                // The array is first turned into strings because the fields hold text. The
                // resulting string array is then handed to SetOrAddField in one call, so the whole
                // multi-valued field is written together rather than element by element.
                string[] @field = Intel.Manageability.Cim.CimTypesUtils.ArrayToStringArray(value);
                this.SetOrAddField(@"Capabilities", @field);
            }
        }

        /// <summary>
        /// Removes the CapabilitiesDescriptions field from XML. 
        /// </summary>
        public virtual void RemoveCapabilitiesDescriptions()
        {
            this.RemoveField(@"CapabilitiesDescriptions");
        }

        /// <summary>
        /// Returns true if the CapabilitiesDescriptions field exists. 
        /// </summary>
        public virtual bool CapabilitiesDescriptionsExist
        {
            get
            {
                // As with Capabilities, this check is what a caller can use to avoid reading an
                // absent array field, since the getter performs no check.
                return this.ContainsField(@"CapabilitiesDescriptions");
            }
        }
        
        /// <summary>
        /// Gets or sets the CapabilitiesDescriptions field.
        /// </summary>
        [CimField(false, false)]
        public virtual string[] CapabilitiesDescriptions
        {
            get
            {
                // Uses the same conversion helper as Capabilities with string as the element type,
                // so both array fields read and write through the same pair of CimTypesUtils
                // calls.
                return Intel.Manageability.Cim.CimTypesUtils.StringArrayToArray<string>(this[@"CapabilitiesDescriptions"]);
            }
            set
            {
                string[] @field = Intel.Manageability.Cim.CimTypesUtils.ArrayToStringArray(value);
                this.SetOrAddField(@"CapabilitiesDescriptions", @field);
            }
        }

        /// <summary>
        /// Removes the CharacterSet field from XML. 
        /// </summary>
        public virtual void RemoveCharacterSet()
        {
            this.RemoveField(@"CharacterSet");
        }

        /// <summary>
        /// Returns true if the CharacterSet field exists. 
        /// </summary>
        public virtual bool CharacterSetExist
        {
            get
            {
                // Worth testing before reading CharacterSet, because the getter indexes element
                // [0] directly and parses it without a fallback value.
                return this.ContainsField(@"CharacterSet");
            }
        }
        
        /// <summary>
        /// Gets or sets the CharacterSet field.
        /// </summary>
        [CimField(false, false)]
        public virtual ushort CharacterSet
        {
            get
            {
                // Only the first stored value is read. UInt16.Parse with InvariantCulture accepts
                // decimal text from 0 to 65535. For example, "437" yields 437, "70000" throws
                // OverflowException and non-numeric text throws FormatException.
                return System.UInt16.Parse(this[@"CharacterSet"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // Writes invariant-culture decimal text, so the getter's Parse reads it back
                // whatever the current thread culture is; 437 is stored as "437".
                this.SetOrAddField(@"CharacterSet", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        
        /// <summary>
        /// Gets or sets the CreationClassName field.
        /// </summary>
        [CimField(true, true)]
        public virtual string CreationClassName
        {
            get
            {
                // CreationClassName has no Remove or Exist companion, unlike the optional fields.
                // It and Name are the only two properties here marked CimField(true, true), and
                // they reappear as the key properties of the nested CimKeys class.
                return this.GetField(@"CreationClassName")[0];
            }
            set
            {
                // Stores the string as given, with no conversion or validation in this setter.
                this.SetOrAddField(@"CreationClassName", value);
            }
        }

        /// <summary>
        /// Removes the HeaderFormat field from XML. 
        /// </summary>
        public virtual void RemoveHeaderFormat()
        {
            this.RemoveField(@"HeaderFormat");
        }

        /// <summary>
        /// Returns true if the HeaderFormat field exists. 
        /// </summary>
        public virtual bool HeaderFormatExist
        {
            get
            {
                return this.ContainsField(@"HeaderFormat");
            }
        }
        
        /// <summary>
        /// Gets or sets the HeaderFormat field.
        /// </summary>
        [CimField(false, false)]
        public virtual string HeaderFormat
        {
            get
            {
                // String fields are read through GetField and return its first element with no
                // parsing step, so no format exception can arise from this getter's own code.
                return this.GetField(@"HeaderFormat")[0];
            }
            set
            {
                this.SetOrAddField(@"HeaderFormat", value);
            }
        }

        /// <summary>
        /// Removes the IsFrozen field from XML. 
        /// </summary>
        public virtual void RemoveIsFrozen()
        {
            this.RemoveField(@"IsFrozen");
        }

        /// <summary>
        /// Returns true if the IsFrozen field exists. 
        /// </summary>
        public virtual bool IsFrozenExist
        {
            get
            {
                // The same presence check applies to IsFrozen, whose getter would otherwise parse
                // element [0] unconditionally.
                return this.ContainsField(@"IsFrozen");
            }
        }
        
        /// <summary>
        /// Gets or sets the IsFrozen field.
        /// </summary>
        [CimField(false, false)]
        public virtual bool IsFrozen
        {
            get
            {
                // Boolean.Parse accepts "true" or "false" in any letter case, with surrounding
                // whitespace. The lower-case text the setter writes therefore parses back, while
                // other text such as "1" or "yes" throws FormatException.
                return System.Boolean.Parse(this[@"IsFrozen"][0]);
            }
            set
            {
                // bool.ToString() yields "True" or "False", and lowering it with the invariant
                // culture stores "true" or "false". The same lower-case form is written by every
                // bool setter in this file, including the method parameters MoveAbsolute,
                // PositionToNext and Freeze.
                this.SetOrAddField(@"IsFrozen", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the LastChange field from XML. 
        /// </summary>
        public virtual void RemoveLastChange()
        {
            this.RemoveField(@"LastChange");
        }

        /// <summary>
        /// Returns true if the LastChange field exists. 
        /// </summary>
        public virtual bool LastChangeExist
        {
            get
            {
                return this.ContainsField(@"LastChange");
            }
        }
        
        /// <summary>
        /// Gets or sets the LastChange field.
        /// </summary>
        [CimField(false, false)]
        public virtual ushort LastChange
        {
            get
            {
                // Declared ushort like CharacterSet, so stored text must lie in 0 to 65535. The
                // setter below writes the same invariant decimal form that this Parse expects.
                return System.UInt16.Parse(this[@"LastChange"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                this.SetOrAddField(@"LastChange", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the MaxLogSize field from XML. 
        /// </summary>
        public virtual void RemoveMaxLogSize()
        {
            this.RemoveField(@"MaxLogSize");
        }

        /// <summary>
        /// Returns true if the MaxLogSize field exists. 
        /// </summary>
        public virtual bool MaxLogSizeExist
        {
            get
            {
                // Like the other Exist properties, this only reports presence of the named field
                // and does not validate that its text would parse as ulong.
                return this.ContainsField(@"MaxLogSize");
            }
        }
        
        /// <summary>
        /// Gets or sets the MaxLogSize field.
        /// </summary>
        [CimField(false, false)]
        public virtual ulong MaxLogSize
        {
            get
            {
                // UInt64.Parse covers 0 to 18446744073709551615. A negative reply such as "-1"
                // throws OverflowException instead of wrapping to a large value.
                return System.UInt64.Parse(this[@"MaxLogSize"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // 1048576 is stored as "1048576"; invariant formatting adds no group separators,
                // which keeps the text acceptable to the getter's Parse.
                this.SetOrAddField(@"MaxLogSize", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the MaxRecordSize field from XML. 
        /// </summary>
        public virtual void RemoveMaxRecordSize()
        {
            this.RemoveField(@"MaxRecordSize");
        }

        /// <summary>
        /// Returns true if the MaxRecordSize field exists. 
        /// </summary>
        public virtual bool MaxRecordSizeExist
        {
            get
            {
                return this.ContainsField(@"MaxRecordSize");
            }
        }
        
        /// <summary>
        /// Gets or sets the MaxRecordSize field.
        /// </summary>
        [CimField(false, false)]
        public virtual ulong MaxRecordSize
        {
            get
            {
                // Same ulong parsing as MaxLogSize: only element [0] is read, and out-of-range or
                // non-numeric text throws rather than returning a default.
                return System.UInt64.Parse(this[@"MaxRecordSize"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                this.SetOrAddField(@"MaxRecordSize", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        
        /// <summary>
        /// Gets or sets the Name field.
        /// </summary>
        [CimField(true, true)]
        public override string Name
        {
            get
            {
                // Overrides CIM_Log's Name. It reads the first element of the Name field through
                // GetField and writes through SetOrAddField, and like CreationClassName it has no
                // Remove or Exist pair in this class.
                return this.GetField(@"Name")[0];
            }
            set
            {
                this.SetOrAddField(@"Name", value);
            }
        }

        /// <summary>
        /// Removes the OtherPolicyDescription field from XML. 
        /// </summary>
        public virtual void RemoveOtherPolicyDescription()
        {
            this.RemoveField(@"OtherPolicyDescription");
        }

        /// <summary>
        /// Returns true if the OtherPolicyDescription field exists. 
        /// </summary>
        public virtual bool OtherPolicyDescriptionExist
        {
            get
            {
                return this.ContainsField(@"OtherPolicyDescription");
            }
        }
        
        /// <summary>
        /// Gets or sets the OtherPolicyDescription field.
        /// </summary>
        [CimField(false, false)]
        public virtual string OtherPolicyDescription
        {
            get
            {
                // Returns the first stored value as text with no parsing. Presence can be checked
                // with OtherPolicyDescriptionExist before reading.
                return this.GetField(@"OtherPolicyDescription")[0];
            }
            set
            {
                this.SetOrAddField(@"OtherPolicyDescription", value);
            }
        }
    
        /// <summary>
        /// Removes the OverwritePolicy field from XML. 
        /// </summary>
        public override void RemoveOverwritePolicy()
        {
            // All three OverwritePolicy members override CIM_Log versions and use one field name,
            // so removal, the existence test and the property stay aligned with each other.
            this.RemoveField(@"OverwritePolicy");
        }

        /// <summary>
        /// Returns true if the OverwritePolicy field exists. 
        /// </summary>
        public override bool OverwritePolicyExist
        {
            get
            {
                return this.ContainsField(@"OverwritePolicy");
            }
        }
        
        /// <summary>
        /// Gets or sets the OverwritePolicy field.
        /// </summary>
        [CimField(false, false)]
        public override ushort OverwritePolicy
        {
            get
            {
                // The numeric code is returned exactly as parsed. No check against a set of
                // allowed values happens here, so any number in 0 to 65535 passes.
                return System.UInt16.Parse(this[@"OverwritePolicy"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                this.SetOrAddField(@"OverwritePolicy", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the PercentageNearFull field from XML. 
        /// </summary>
        public virtual void RemovePercentageNearFull()
        {
            this.RemoveField(@"PercentageNearFull");
        }

        /// <summary>
        /// Returns true if the PercentageNearFull field exists. 
        /// </summary>
        public virtual bool PercentageNearFullExist
        {
            get
            {
                return this.ContainsField(@"PercentageNearFull");
            }
        }
        
        /// <summary>
        /// Gets or sets the PercentageNearFull field.
        /// </summary>
        [CimField(false, false)]
        public virtual byte PercentageNearFull
        {
            get
            {
                // Byte.Parse limits the stored text to 0 through 255, so "80" gives 80 while "256"
                // throws OverflowException. Nothing here caps the value at 100.
                return System.Byte.Parse(this[@"PercentageNearFull"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // Any byte can be written, including values above 100; 90 is stored as "90".
                this.SetOrAddField(@"PercentageNearFull", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the RecordHeaderFormat field from XML. 
        /// </summary>
        public virtual void RemoveRecordHeaderFormat()
        {
            this.RemoveField(@"RecordHeaderFormat");
        }

        /// <summary>
        /// Returns true if the RecordHeaderFormat field exists. 
        /// </summary>
        public virtual bool RecordHeaderFormatExist
        {
            get
            {
                return this.ContainsField(@"RecordHeaderFormat");
            }
        }
        
        /// <summary>
        /// Gets or sets the RecordHeaderFormat field.
        /// </summary>
        [CimField(false, false)]
        public virtual string RecordHeaderFormat
        {
            get
            {
                // Plain string read of element [0], parallel to HeaderFormat but stored under its
                // own field name.
                return this.GetField(@"RecordHeaderFormat")[0];
            }
            set
            {
                this.SetOrAddField(@"RecordHeaderFormat", value);
            }
        }

        /// <summary>
        /// Removes the RecordLastChanged field from XML. 
        /// </summary>
        public virtual void RemoveRecordLastChanged()
        {
            this.RemoveField(@"RecordLastChanged");
        }

        /// <summary>
        /// Returns true if the RecordLastChanged field exists. 
        /// </summary>
        public virtual bool RecordLastChangedExist
        {
            get
            {
                return this.ContainsField(@"RecordLastChanged");
            }
        }
        
        /// <summary>
        /// Gets or sets the RecordLastChanged field.
        /// </summary>
        [CimField(false, false)]
        public virtual ulong RecordLastChanged
        {
            get
            {
                // Another ulong field read from element [0]; an empty or signed text value causes
                // Parse to throw.
                return System.UInt64.Parse(this[@"RecordLastChanged"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                this.SetOrAddField(@"RecordLastChanged", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the SizeOfHeader field from XML. 
        /// </summary>
        public virtual void RemoveSizeOfHeader()
        {
            this.RemoveField(@"SizeOfHeader");
        }

        /// <summary>
        /// Returns true if the SizeOfHeader field exists. 
        /// </summary>
        public virtual bool SizeOfHeaderExist
        {
            get
            {
                return this.ContainsField(@"SizeOfHeader");
            }
        }
        
        /// <summary>
        /// Gets or sets the SizeOfHeader field.
        /// </summary>
        [CimField(false, false)]
        public virtual ulong SizeOfHeader
        {
            get
            {
                // SizeOfHeader and SizeOfRecordHeader below share this exact ulong pattern and
                // differ only in the field name string.
                return System.UInt64.Parse(this[@"SizeOfHeader"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                this.SetOrAddField(@"SizeOfHeader", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the SizeOfRecordHeader field from XML. 
        /// </summary>
        public virtual void RemoveSizeOfRecordHeader()
        {
            this.RemoveField(@"SizeOfRecordHeader");
        }

        /// <summary>
        /// Returns true if the SizeOfRecordHeader field exists. 
        /// </summary>
        public virtual bool SizeOfRecordHeaderExist
        {
            get
            {
                return this.ContainsField(@"SizeOfRecordHeader");
            }
        }
        
        /// <summary>
        /// Gets or sets the SizeOfRecordHeader field.
        /// </summary>
        [CimField(false, false)]
        public virtual ulong SizeOfRecordHeader
        {
            get
            {
                // Same invariant ulong parse as SizeOfHeader, applied to its own field.
                return System.UInt64.Parse(this[@"SizeOfRecordHeader"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                this.SetOrAddField(@"SizeOfRecordHeader", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Removes the TimeOfLastChange field from XML. 
        /// </summary>
        public virtual void RemoveTimeOfLastChange()
        {
            this.RemoveField(@"TimeOfLastChange");
        }

        /// <summary>
        /// Returns true if the TimeOfLastChange field exists. 
        /// </summary>
        public virtual bool TimeOfLastChangeExist
        {
            get
            {
                return this.ContainsField(@"TimeOfLastChange");
            }
        }
        
        /// <summary>
        /// Gets or sets the TimeOfLastChange field.
        /// </summary>
        [CimField(false, false)]
        public virtual Intel.Manageability.Cim.Typed.CimDateTime TimeOfLastChange
        {
            get
            {
                // Converts the first stored string through CimDateTime.Parse. Since the setter
                // stores value.ToString(), a round trip depends on those two CimDateTime members
                // agreeing on one text form.
                return Intel.Manageability.Cim.Typed.CimDateTime.Parse(this[@"TimeOfLastChange"][0]);
            }
            set
            {
                // Unlike the numeric setters, no culture is passed here. The stored text is
                // whatever CimDateTime's own ToString produces.
                this.SetOrAddField(@"TimeOfLastChange", value.ToString());
            }
        }

        /// <summary>
        /// Removes the TimeWhenOutdated field from XML. 
        /// </summary>
        public virtual void RemoveTimeWhenOutdated()
        {
            this.RemoveField(@"TimeWhenOutdated");
        }

        /// <summary>
        /// Returns true if the TimeWhenOutdated field exists. 
        /// </summary>
        public virtual bool TimeWhenOutdatedExist
        {
            get
            {
                return this.ContainsField(@"TimeWhenOutdated");
            }
        }
        
        /// <summary>
        /// Gets or sets the TimeWhenOutdated field.
        /// </summary>
        [CimField(false, false)]
        public virtual Intel.Manageability.Cim.Typed.CimDateTime TimeWhenOutdated
        {
            get
            {
                // Same CimDateTime parse and store pair as TimeOfLastChange, applied to the
                // TimeWhenOutdated field.
                return Intel.Manageability.Cim.Typed.CimDateTime.Parse(this[@"TimeWhenOutdated"][0]);
            }
            set
            {
                this.SetOrAddField(@"TimeWhenOutdated", value.ToString());
            }
        }
        
        /// <summary>
        /// Sends PositionToFirstRecord with no input fields beyond the namespace taken from this
        /// instance, and returns the uint code from Invoke unchanged. outIterationIdentifier is
        /// null unless the code is 0 and the reply carries IterationIdentifier. Check the return
        /// value before passing the identifier on to PositionAtRecord, GetRecord or the other
        /// record methods.
        /// </summary>
        public virtual uint PositionToFirstRecord(out string outIterationIdentifier)
        {
            PositionToFirstRecord_INPUT input = new PositionToFirstRecord_INPUT(this.XmlNamespace);
            PositionToFirstRecord_OUTPUT outParamList = new PositionToFirstRecord_OUTPUT();
            uint ret = this.Invoke<PositionToFirstRecord_INPUT, PositionToFirstRecord_OUTPUT>(@"PositionToFirstRecord", input, out outParamList);
            // C# requires the out parameter to be assigned on every path before returning. Setting
            // it to null first means a failed call, or a reply without the field, hands the caller
            // null.
            outIterationIdentifier = default (string);
            // ContainsField is tested before the getter runs because that getter always indexes
            // element [0] of the field. A zero code without the field therefore still leaves null
            // in place.
            if (((ret == 0) 
                        && outParamList.ContainsField("IterationIdentifier")))
            {
                outIterationIdentifier = outParamList.IterationIdentifier;
            }
            return ret;
        }

        /// <summary>
        /// Each nullable argument is forwarded only when it has a value; for a null, the matching
        /// setter and its SetOrAddField call are skipped entirely. For example, (id, false, 5, ...)
        /// sets all three fields, while (id, null, null, ...) sets only IterationIdentifier.
        /// RecordNumber is a signed long in both directions here, unlike the ulong record numbers
        /// of GetRecord and the others.
        /// </summary>
        public virtual uint PositionAtRecord(string inIterationIdentifier, bool? inMoveAbsolute, long? inRecordNumber, out string outIterationIdentifier, out long outRecordNumber)
        {
            PositionAtRecord_INPUT input = new PositionAtRecord_INPUT(this.XmlNamespace);
            if ((inIterationIdentifier != null))
            {
                input.IterationIdentifier = inIterationIdentifier;
            }
            if ((inMoveAbsolute != null))
            {
                // The explicit cast unwraps the nullable. It cannot throw
                // InvalidOperationException here because the null check above has already passed.
                input.MoveAbsolute = ((bool)(inMoveAbsolute));
            }
            if ((inRecordNumber != null))
            {
                input.RecordNumber = ((long)(inRecordNumber));
            }
            PositionAtRecord_OUTPUT outParamList = new PositionAtRecord_OUTPUT();
            // Invoke receives the method name as a literal string together with the filled input.
            // Its uint result is the code that decides whether any output field is copied.
            uint ret = this.Invoke<PositionAtRecord_INPUT, PositionAtRecord_OUTPUT>(@"PositionAtRecord", input, out outParamList);
            outIterationIdentifier = default (string);
            // Defaults are null and 0. Even when ret is 0, an outRecordNumber of 0 may mean the
            // reply had no RecordNumber field, since nothing distinguishes the two cases to the
            // caller.
            outRecordNumber = default (long);
            if ((ret == 0))
            {
                // Each output field is copied independently, so a successful reply may fill the
                // identifier and leave the record number at 0, or the other way round.
                if (outParamList.ContainsField("IterationIdentifier"))
                {
                    outIterationIdentifier = outParamList.IterationIdentifier;
                }
                if (outParamList.ContainsField("RecordNumber"))
                {
                    outRecordNumber = outParamList.RecordNumber;
                }
            }
            return ret;
        }

        /// <summary>
        /// Passes the iteration identifier and the optional PositionToNext flag, then copies up to
        /// three reply fields when the code is 0. The record bytes come from
        /// GetRecord_OUTPUT.RecordData, which parses one byte per stored string. A null
        /// inPositionToNext means no PositionToNext field is set on the input.
        /// </summary>
        public virtual uint GetRecord(string inIterationIdentifier, bool? inPositionToNext, out string outIterationIdentifier, out ulong outRecordNumber, out byte[] outRecordData)
        {
            GetRecord_INPUT input = new GetRecord_INPUT(this.XmlNamespace);
            if ((inIterationIdentifier != null))
            {
                input.IterationIdentifier = inIterationIdentifier;
            }
            if ((inPositionToNext != null))
            {
                input.PositionToNext = ((bool)(inPositionToNext));
            }
            GetRecord_OUTPUT outParamList = new GetRecord_OUTPUT();
            uint ret = this.Invoke<GetRecord_INPUT, GetRecord_OUTPUT>(@"GetRecord", input, out outParamList);
            outIterationIdentifier = default (string);
            outRecordNumber = default (ulong);
            // outRecordData stays null, not an empty array, when ret is nonzero or RecordData is
            // absent, so callers need a null check before using its Length.
            outRecordData = default (byte[]);
            if ((ret == 0))
            {
                if (outParamList.ContainsField("IterationIdentifier"))
                {
                    outIterationIdentifier = outParamList.IterationIdentifier;
                }
                if (outParamList.ContainsField("RecordNumber"))
                {
                    outRecordNumber = outParamList.RecordNumber;
                }
                // Reading RecordData may throw OverflowException or FormatException if any stored
                // element is not a decimal byte, even though ret was 0.
                if (outParamList.ContainsField("RecordData"))
                {
                    outRecordData = outParamList.RecordData;
                }
            }
            return ret;
        }

        /// <summary>
        /// Has the same parameter shape and output handling as GetRecord, including record bytes in
        /// the reply. Only the invoked method name and the private parameter classes differ, so
        /// changes to one usually belong in both.
        /// </summary>
        public virtual uint DeleteRecord(string inIterationIdentifier, bool? inPositionToNext, out string outIterationIdentifier, out ulong outRecordNumber, out byte[] outRecordData)
        {
            DeleteRecord_INPUT input = new DeleteRecord_INPUT(this.XmlNamespace);
            if ((inIterationIdentifier != null))
            {
                input.IterationIdentifier = inIterationIdentifier;
            }
            if ((inPositionToNext != null))
            {
                input.PositionToNext = ((bool)(inPositionToNext));
            }
            DeleteRecord_OUTPUT outParamList = new DeleteRecord_OUTPUT();
            uint ret = this.Invoke<DeleteRecord_INPUT, DeleteRecord_OUTPUT>(@"DeleteRecord", input, out outParamList);
            outIterationIdentifier = default (string);
            outRecordNumber = default (ulong);
            outRecordData = default (byte[]);
            if ((ret == 0))
            {
                if (outParamList.ContainsField("IterationIdentifier"))
                {
                    outIterationIdentifier = outParamList.IterationIdentifier;
                }
                if (outParamList.ContainsField("RecordNumber"))
                {
                    outRecordNumber = outParamList.RecordNumber;
                }
                if (outParamList.ContainsField("RecordData"))
                {
                    outRecordData = outParamList.RecordData;
                }
            }
            return ret;
        }

        /// <summary>
        /// The byte array is turned into one decimal string per byte by
        /// WriteRecord_INPUT.RecordData. Unlike GetRecord, the reply yields only the identifier and
        /// a ulong record number, with no record bytes.
        /// </summary>
        public virtual uint WriteRecord(string inIterationIdentifier, bool? inPositionToNext, byte[] inRecordData, out string outIterationIdentifier, out ulong outRecordNumber)
        {
            WriteRecord_INPUT input = new WriteRecord_INPUT(this.XmlNamespace);
            if ((inIterationIdentifier != null))
            {
                input.IterationIdentifier = inIterationIdentifier;
            }
            if ((inPositionToNext != null))
            {
                input.PositionToNext = ((bool)(inPositionToNext));
            }
            // This guard does more than omit the parameter. The RecordData setter loops over its
            // value directly, and a foreach over a null array throws NullReferenceException.
            if ((inRecordData != null))
            {
                input.RecordData = inRecordData;
            }
            WriteRecord_OUTPUT outParamList = new WriteRecord_OUTPUT();
            uint ret = this.Invoke<WriteRecord_INPUT, WriteRecord_OUTPUT>(@"WriteRecord", input, out outParamList);
            outIterationIdentifier = default (string);
            outRecordNumber = default (ulong);
            if ((ret == 0))
            {
                if (outParamList.ContainsField("IterationIdentifier"))
                {
                    outIterationIdentifier = outParamList.IterationIdentifier;
                }
                if (outParamList.ContainsField("RecordNumber"))
                {
                    outRecordNumber = outParamList.RecordNumber;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the Invoke code directly. CancelIteration_OUTPUT declares no properties, so
        /// there is nothing to copy back on success, and a null identifier sends no
        /// IterationIdentifier field.
        /// </summary>
        public virtual uint CancelIteration(string inIterationIdentifier)
        {
            CancelIteration_INPUT input = new CancelIteration_INPUT(this.XmlNamespace);
            if ((inIterationIdentifier != null))
            {
                input.IterationIdentifier = inIterationIdentifier;
            }
            CancelIteration_OUTPUT outParamList = new CancelIteration_OUTPUT();
            return this.Invoke<CancelIteration_INPUT, CancelIteration_OUTPUT>(@"CancelIteration", input, out outParamList);
        }

        /// <summary>
        /// A null inFreeze sends no Freeze field, while true or false is written as "true" or
        /// "false". The code is returned as is, and this object's IsFrozen field is not updated by
        /// the call.
        /// </summary>
        public virtual uint FreezeLog(bool? inFreeze)
        {
            FreezeLog_INPUT input = new FreezeLog_INPUT(this.XmlNamespace);
            if ((inFreeze != null))
            {
                input.Freeze = ((bool)(inFreeze));
            }
            FreezeLog_OUTPUT outParamList = new FreezeLog_OUTPUT();
            return this.Invoke<FreezeLog_INPUT, FreezeLog_OUTPUT>(@"FreezeLog", input, out outParamList);
        }

        /// <summary>
        /// Mirrors WriteRecord's output handling: the identifier and a ulong record number are
        /// copied only when the code is 0. No record bytes travel in either direction.
        /// </summary>
        public virtual uint FlagRecordForOverwrite(string inIterationIdentifier, bool? inPositionToNext, out string outIterationIdentifier, out ulong outRecordNumber)
        {
            FlagRecordForOverwrite_INPUT input = new FlagRecordForOverwrite_INPUT(this.XmlNamespace);
            if ((inIterationIdentifier != null))
            {
                input.IterationIdentifier = inIterationIdentifier;
            }
            if ((inPositionToNext != null))
            {
                input.PositionToNext = ((bool)(inPositionToNext));
            }
            FlagRecordForOverwrite_OUTPUT outParamList = new FlagRecordForOverwrite_OUTPUT();
            uint ret = this.Invoke<FlagRecordForOverwrite_INPUT, FlagRecordForOverwrite_OUTPUT>(@"FlagRecordForOverwrite", input, out outParamList);
            outIterationIdentifier = default (string);
            outRecordNumber = default (ulong);
            if ((ret == 0))
            {
                if (outParamList.ContainsField("IterationIdentifier"))
                {
                    outIterationIdentifier = outParamList.IterationIdentifier;
                }
                if (outParamList.ContainsField("RecordNumber"))
                {
                    outRecordNumber = outParamList.RecordNumber;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Each method has a private _INPUT and _OUTPUT pair deriving from CimParams. This input
        /// declares no properties, so only the namespace passed to its constructor distinguishes
        /// it.
        /// </summary>
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class PositionToFirstRecord_INPUT : CimParams
        {
            
            /// <summary>
            /// Built with the caller's XmlNamespace, as every _INPUT class in this file is.
            /// </summary>
            public PositionToFirstRecord_INPUT(string ns) : 
                    base(ns)
            {
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class PositionToFirstRecord_OUTPUT : CimParams
        {
            
            /// <summary>
            /// Every _OUTPUT class here passes an empty string to the base constructor rather than
            /// a namespace.
            /// </summary>
            public PositionToFirstRecord_OUTPUT() : 
                    base(@"")
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                get
                {
                    // Output properties are get-only. The wrapper methods call them only after
                    // ContainsField has confirmed the field is present, which keeps the [0] index
                    // from being applied to an absent field.
                    return this.GetField(@"IterationIdentifier")[0];
                }
            }
        }
    
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class PositionAtRecord_INPUT : CimParams
        {
            
            public PositionAtRecord_INPUT(string ns) : 
                    base(ns)
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                set
                {
                    // Input properties are set-only; each setter stores its value under the
                    // parameter's name for Invoke to send.
                    this.SetOrAddField(@"IterationIdentifier", value);
                }
            }
            
            [CimField(false, false)]
            public virtual bool MoveAbsolute
            {
                set
                {
                    this.SetOrAddField(@"MoveAbsolute", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            
            [CimField(false, false)]
            public virtual long RecordNumber
            {
                set
                {
                    // Invariant formatting writes a negative number with a plain leading minus, so
                    // -3 becomes "-3", the same form Int64.Parse accepts on the output side.
                    this.SetOrAddField(@"RecordNumber", value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class PositionAtRecord_OUTPUT : CimParams
        {
            
            public PositionAtRecord_OUTPUT() : 
                    base(@"")
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                get
                {
                    return this.GetField(@"IterationIdentifier")[0];
                }
            }
            
            [CimField(false, false)]
            public virtual long RecordNumber
            {
                get
                {
                    // Int64.Parse accepts the signed range, so a reply of "-1" is returned as -1
                    // here. The ulong RecordNumber getters of the other outputs would throw
                    // OverflowException on the same text.
                    return System.Int64.Parse(this["RecordNumber"][0], CultureInfo.InvariantCulture);
                }
            }
        }
    
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class GetRecord_INPUT : CimParams
        {
            
            public GetRecord_INPUT(string ns) : 
                    base(ns)
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                set
                {
                    this.SetOrAddField(@"IterationIdentifier", value);
                }
            }
            
            [CimField(false, false)]
            public virtual bool PositionToNext
            {
                set
                {
                    // Writes "true" or "false" in lower case, matching the other bool parameters.
                    this.SetOrAddField(@"PositionToNext", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class GetRecord_OUTPUT : CimParams
        {
            
            public GetRecord_OUTPUT() : 
                    base(@"")
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                get
                {
                    return this.GetField(@"IterationIdentifier")[0];
                }
            }
            
            [CimField(false, false)]
            public virtual ulong RecordNumber
            {
                get
                {
                    // Parsed as ulong, so a negative record number in a GetRecord reply throws
                    // OverflowException instead of being returned.
                    return System.UInt64.Parse(this["RecordNumber"][0], CultureInfo.InvariantCulture);
                }
            }
            
            [CimField(false, false)]
            public virtual byte[] RecordData
            {
                get
                {
                    // RecordData arrives as one string per byte, and each is parsed in array order
                    // as a decimal byte, so ["72", "105"] becomes {72, 105}. Any element outside 0
                    // to 255, such as "300", throws OverflowException, and no partial array is
                    // returned.
                    string[] strArray = this["RecordData"];
                    List<byte> arrList = new List<byte>();
                    foreach (string data in strArray)
                    {
                        arrList.Add(Byte.Parse(data, CultureInfo.InvariantCulture));
                    }
                    // If the indexer returns an empty array, the result is a zero-length byte
                    // array. A null only reaches the caller through the wrapper's default when the
                    // field is absent.
                    return arrList.ToArray();
                }
            }
        }
    
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class DeleteRecord_INPUT : CimParams
        {
            
            public DeleteRecord_INPUT(string ns) : 
                    base(ns)
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                set
                {
                    this.SetOrAddField(@"IterationIdentifier", value);
                }
            }
            
            [CimField(false, false)]
            public virtual bool PositionToNext
            {
                set
                {
                    this.SetOrAddField(@"PositionToNext", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class DeleteRecord_OUTPUT : CimParams
        {
            
            public DeleteRecord_OUTPUT() : 
                    base(@"")
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                get
                {
                    return this.GetField(@"IterationIdentifier")[0];
                }
            }
            
            [CimField(false, false)]
            public virtual ulong RecordNumber
            {
                get
                {
                    // Same ulong parse as GetRecord_OUTPUT, so the two replies surface record
                    // numbers with identical types.
                    return System.UInt64.Parse(this["RecordNumber"][0], CultureInfo.InvariantCulture);
                }
            }
            
            [CimField(false, false)]
            public virtual byte[] RecordData
            {
                get
                {
                    // Identical byte-per-string parsing to GetRecord_OUTPUT.RecordData: order is
                    // preserved, and one out-of-range element aborts the whole conversion.
                    string[] strArray = this["RecordData"];
                    List<byte> arrList = new List<byte>();
                    foreach (string data in strArray)
                    {
                        arrList.Add(Byte.Parse(data, CultureInfo.InvariantCulture));
                    }
                    return arrList.ToArray();
                }
            }
        }
    
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class WriteRecord_INPUT : CimParams
        {
            
            public WriteRecord_INPUT(string ns) : 
                    base(ns)
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                set
                {
                    this.SetOrAddField(@"IterationIdentifier", value);
                }
            }
            
            [CimField(false, false)]
            public virtual bool PositionToNext
            {
                set
                {
                    this.SetOrAddField(@"PositionToNext", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            
            [CimField(false, false)]
            public virtual byte[] RecordData
            {
                set
                {
                    // Each byte becomes its decimal text, so {0, 10, 255} is stored as ["0", "10",
                    // "255"], the form the RecordData getters of GetRecord_OUTPUT and
                    // DeleteRecord_OUTPUT parse back. The list is passed to SetOrAddField once,
                    // after the loop.
                    List<string> strs = new List<string>();
                    foreach (byte data in value)
                    {
                        strs.Add(data.ToString(CultureInfo.InvariantCulture));
                    }
                    this.SetOrAddField(@"RecordData", strs.ToArray());
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class WriteRecord_OUTPUT : CimParams
        {
            
            public WriteRecord_OUTPUT() : 
                    base(@"")
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                get
                {
                    return this.GetField(@"IterationIdentifier")[0];
                }
            }
            
            [CimField(false, false)]
            public virtual ulong RecordNumber
            {
                get
                {
                    // Only element [0] is read; the record number is returned as ulong.
                    return System.UInt64.Parse(this["RecordNumber"][0], CultureInfo.InvariantCulture);
                }
            }
        }
    
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class CancelIteration_INPUT : CimParams
        {
            
            public CancelIteration_INPUT(string ns) : 
                    base(ns)
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                set
                {
                    // The only input of CancelIteration; a null identifier from the wrapper means
                    // this setter is never called.
                    this.SetOrAddField(@"IterationIdentifier", value);
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class CancelIteration_OUTPUT : CimParams
        {
            
            /// <summary>
            /// Declares no properties, so CancelIteration has no output to copy.
            /// </summary>
            public CancelIteration_OUTPUT() : 
                    base(@"")
            {
            }
        }
    
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class FreezeLog_INPUT : CimParams
        {
            
            public FreezeLog_INPUT(string ns) : 
                    base(ns)
            {
            }
            
            [CimField(false, false)]
            public virtual bool Freeze
            {
                set
                {
                    // Lower-case "true" or "false", like IsFrozen's setter, but written to the
                    // method input rather than to this log's own IsFrozen field.
                    this.SetOrAddField(@"Freeze", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class FreezeLog_OUTPUT : CimParams
        {
            
            /// <summary>
            /// Declares no properties, so FreezeLog returns only the Invoke code.
            /// </summary>
            public FreezeLog_OUTPUT() : 
                    base(@"")
            {
            }
        }
    
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class FlagRecordForOverwrite_INPUT : CimParams
        {
            
            public FlagRecordForOverwrite_INPUT(string ns) : 
                    base(ns)
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                set
                {
                    this.SetOrAddField(@"IterationIdentifier", value);
                }
            }
            
            [CimField(false, false)]
            public virtual bool PositionToNext
            {
                set
                {
                    this.SetOrAddField(@"PositionToNext", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_MessageLog", IsNullable=false)]
        private class FlagRecordForOverwrite_OUTPUT : CimParams
        {
            
            public FlagRecordForOverwrite_OUTPUT() : 
                    base(@"")
            {
            }
            
            [CimField(false, false)]
            public virtual string IterationIdentifier
            {
                get
                {
                    return this.GetField(@"IterationIdentifier")[0];
                }
            }
            
            [CimField(false, false)]
            public virtual ulong RecordNumber
            {
                get
                {
                    // Same ulong parse as the other record outputs except PositionAtRecord, whose
                    // record number is signed.
                    return System.UInt64.Parse(this["RecordNumber"][0], CultureInfo.InvariantCulture);
                }
            }
        }
        
        /// <summary>
        /// Adds the CreationClassName and Name keys to those inherited from CIM_Log.CimKeys. The
        /// key names are the same literal strings used by the two CimField(true, true) properties
        /// of the outer class.
        /// </summary>
        public class CimKeys : CIM_Log.CimKeys
        {
            
            public virtual string CreationClassName
            {
                get
                {
                    // Keys go through GetKey and SetOrAddKey rather than the field methods used by
                    // the outer class's properties.
                    return this.GetKey(@"CreationClassName");
                }
                set
                {
                    this.SetOrAddKey(@"CreationClassName", value);
                }
            }
            
            public virtual string Name
            {
                get
                {
                    // Returns the value stored under the Name key, which is kept apart from the
                    // Name field of the outer instance.
                    return this.GetKey(@"Name");
                }
                set
                {
                    this.SetOrAddKey(@"Name", value);
                }
            }
        }
        
        /// <summary>
        /// Returns an enumeration of CIM_MessageLog objects. To delete, update or execute a method 
        /// on returned objects requres non-NULL management client provided. If management client provided 
        /// is NULL, returned objects will not be able to be deleted, updated or execute a 
        /// method. Keys can be provided optionally to enumerate for all instances with the provided 
        /// keys.  Alternately, keys can be excluded (or NULL) to enumerate all instances of this type.
        /// </summary>
        /// <param name="client">Management client to enumerate from.</param>
        /// <param name="cimKeys">Keys to enumerate with.</param>
        /// <returns>Collection of enumerated objects.</returns>
        public static Collection<CIM_MessageLog> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // Forwards the client and keys to CimBase.Enumerate with CIM_MessageLog as the type
            // argument, and wraps what it returns in a Collection.
            return new Collection<CIM_MessageLog>(CimBase.Enumerate<CIM_MessageLog>(client, cimKeys));
        }
        
        /// <summary>
        /// Returns an enumeration of all instances of CIM_MessageLog objects. To delete, update 
        /// or execute a method on returned objects requres non-NULL management client provided. If 
        /// management client provided is NULL, returned objects will not be able to be deleted, 
        /// updated or execute a method.
        /// </summary>
        /// <param name="client">Management client to enumerate from.</param>
        /// <returns>Collection of enumerated objects.</returns>
        public static Collection<CIM_MessageLog> Enumerate(IWSManClient client)
        {
            // Same as the keyed overload but calls CimBase.Enumerate without keys.
            return new Collection<CIM_MessageLog>(CimBase.Enumerate<CIM_MessageLog>(client));
        }
    
        /// <summary>
        /// Deletes the instance of this type.
        /// </summary>
        /// <param name="client">Management client to delete from.</param>
        public static void Delete(IWSManClient client)
        {
            // Forwards to CimBase.Delete with this type. Only the client and the type argument
            // reach that call; no keys or instance fields are passed.
            CimBase.Delete<CIM_MessageLog>(client);
        }
    }
}
