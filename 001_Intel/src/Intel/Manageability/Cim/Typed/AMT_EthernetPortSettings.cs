using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// Typed view of one network port settings instance. Every field is stored as text under its
    /// CIM name, and each property converts on every access, so a value read back is parsed again
    /// from the stored text.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EthernetPortSettings")]
    [XmlRootAttribute("AMT_EthernetPortSettings", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EthernetPortSettings", IsNullable=false)]
    public class AMT_EthernetPortSettings : CIM_SettingData
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances while reading
        /// XML.
        /// </summary>
        public AMT_EthernetPortSettings(){}

        /// <summary>
        /// The cast fixes which base constructor receives the null client.
        /// </summary>
        public AMT_EthernetPortSettings(string xml): base((Intel.Manageability.WSManagement.IWSManClient)null)
        {
            // Fields come only from the given XML text, so the instance holds whatever that text
            // carried.
            Deserialize(xml);
        }

        public AMT_EthernetPortSettings(Intel.Manageability.WSManagement.IWSManClient client) : base(client){}

        /// <summary>
        /// RemoveX, XExist and X all use the same literal field name, so renaming a field means
        /// changing all three strings.
        /// </summary>
        public virtual void RemoveDHCPEnabled()
        {
            RemoveField("DHCPEnabled");
        }

        /// <summary>
        ///True means DHCP is enabled, false means it is disabled
        /// </summary>
        public virtual bool DHCPEnabledExist
        {
            get
            {
                return ContainsField("DHCPEnabled");
            }
        }

        /// <summary>
        ///True means DHCP is enabled, false means it is disabled
        /// </summary>
        /// <value>Cim type is boolean</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual bool DHCPEnabled
        {
            get
            {
                // Boolean.Parse ignores case and surrounding white space, so "true" and "True"
                // both read back. Other text such as "1" throws FormatException. Only the first
                // value of the field is read.
                return Boolean.Parse(this["DHCPEnabled"][0]);
            }
            set
            {
                // bool.ToString gives "True" or "False". Lowercasing with the invariant culture
                // stores "true" or "false", the XML Schema boolean form.
                SetOrAddField("DHCPEnabled", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveDefaultGateway()
        {
            RemoveField("DefaultGateway");
        }

        public virtual bool DefaultGatewayExist
        {
            get
            {
                return ContainsField("DefaultGateway");
            }
        }

        /// <summary>
        ///Default gateway
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual string DefaultGateway
        {
            get
            {
                // Only the first value of the field is read; the setter stores the text as given.
                return GetField("DefaultGateway")[0];
            }
            set
            {
                SetOrAddField("DefaultGateway", value);
            }
        }



        public virtual void RemoveIPAddress()
        {
            RemoveField("IPAddress");
        }

        public virtual bool IPAddressExist
        {
            get
            {
                return ContainsField("IPAddress");
            }
        }

        /// <summary>
        ///IPv4 Address
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual string IPAddress
        {
            get
            {
                return GetField("IPAddress")[0];
            }
            set
            {
                SetOrAddField("IPAddress", value);
            }
        }

        /// <summary>
        ///Identifier for this instance of AMT_EthernetPortSettings, is a key field
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(true /*isKey*/, true /*isRequired*/)]
        public override string InstanceID
        {
            get
            {
                // Overrides the inherited InstanceID to mark it as the key and as required;
                // CimKeys.InstanceID below uses the same name.
                return GetField("InstanceID")[0];
            }
            set
            {
                SetOrAddField("InstanceID", value);
            }
        }

        public virtual void RemoveIpSyncEnabled()
        {
            RemoveField("IpSyncEnabled");
        }

        public virtual bool IpSyncEnabledExist
        {
            get
            {
                return ContainsField("IpSyncEnabled");
            }
        }

        /// <summary>
        ///Indicates if the Ip Sync feature is enabled
        /// </summary>
        /// <value>Cim type is boolean</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual bool IpSyncEnabled
        {
            get
            {
                return Boolean.Parse(this["IpSyncEnabled"][0]);
            }
            set
            {
                SetOrAddField("IpSyncEnabled", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveLinkControl()
        {
            RemoveField("LinkControl");
        }

        public virtual bool LinkControlExist
        {
            get
            {
                return ContainsField("LinkControl");
            }
        }

        /// <summary>
        ///Describes current state of LAN interface
        /// </summary>
        /// <value>Cim type is enum8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual uint LinkControl
        {
            get
            {
                // Parsed with the invariant culture so the thread culture cannot change how the
                // digits are read. Negative values and values above 4294967295 throw
                // OverflowException, and non-numeric text throws FormatException.
                return UInt32.Parse(this["LinkControl"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                // Written with the invariant culture; for example, 2 is stored as "2".
                SetOrAddField("LinkControl", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveLinkIsUp()
        {
            RemoveField("LinkIsUp");
        }

        public virtual bool LinkIsUpExist
        {
            get
            {
                return ContainsField("LinkIsUp");
            }
        }

        /// <summary>
        ///Is the link up or down. Up implies that it is connected
        /// </summary>
        /// <value>Cim type is boolean</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual bool LinkIsUp
        {
            get
            {
                return Boolean.Parse(this["LinkIsUp"][0]);
            }
            set
            {
                SetOrAddField("LinkIsUp", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveLinkPolicy()
        {
            RemoveField("LinkPolicy");
        }

        public virtual bool LinkPolicyExist
        {
            get
            {
                return ContainsField("LinkPolicy");
            }
        }

        /// <summary>
        ///This is a variable length array of the possible link connection
        /// preferences for AMT network traffic. The first entry in the array corresponds
        /// to a value of 0 for the LinkPreference property, the second entry corresponds
        /// to a value of 1, and so on. An example of a set of preferences comprising
        /// an entry in this array would be "wired only", or "wireless first, then wired,"
        /// etc. The values in this array are byte strings. 
        /// Implementer Note: the vendor convention for these strings is that they
        /// are tuples [{Link-type Designator}, {Action or Activation Wait Period}].
        /// Their byte lengths are variable. An action tuple directs the firmware to
        /// take some concrete action at the designated interface. Example: {01} => "Wireless-only"
        /// (a zero-length "Action" indicates the action to take is the default for
        /// the stipulated interface and conditions--"Wireless-only" means AMT traffic
        /// should be relayed through the wireless interface only). Activation Wait
        /// tuples direct the firmware to wait until some conditional obtains at the
        /// designated interface before taking a subsequent action. Example: {02, 02,
        /// 00, 1E} => "Wait 30 sec. for Host OK to OS; If none after 30 sec., Pass
        /// to next policy" (in this example, the first octet in the "Action" is its
        /// length, which in our scheme is always two. The "OK to OS" status is considered
        /// the error condition for the Wait period, hence the firmware will pass on
        /// to the next action after 30 sec. if the condition is not realized in that
        /// time.
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual byte[] LinkPolicy
        {
            get
            {
                // Reads every value of the field, not just the first as the scalar properties do;
                // conversion to bytes is left to CimTypesUtils.
                return CimTypesUtils.StringArrayToArray<byte>(this["LinkPolicy"]);
            }
            set
            {
                // The byte array is turned into a string array so it can be stored as a
                // multi-valued field.
                string[] array = CimTypesUtils.ArrayToStringArray(value);
                SetOrAddField("LinkPolicy", array);
            }
        }

        public virtual void RemoveLinkPreference()
        {
            RemoveField("LinkPreference");
        }

        public virtual bool LinkPreferenceExist
        {
            get
            {
                return ContainsField("LinkPreference");
            }
        }

        /// <summary>
        ///This is an index variable which keeps track of the current index governing
        /// AMT network traffic. This will be the identifier by which the infrastructure
        /// layer (firmware) will know where to turn. The array pointed to by this variable,
        /// which is only set when          the LinkPreference          variable receives
        /// a value restriting the network interface further (e.g. 'AMT Interfaces Are
        /// Disabeld' or 'Wireless Only') MUST be exposed as a static array, and even
        /// though exposed staticly, mmust be handled dynamically. EG '0' would refer
        /// to the first element in the array and ' 1' would refer to the second element
        /// in the array. 
        ///          Special Consideration: A 'gatekeeper' (future feature) will establish
        /// policy conditions and set the values in this array as required.
        /// </summary>
        /// <value>Cim type is enum8</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual uint LinkPreference
        {
            get
            {
                // Index into LinkPolicy: 0 refers to the first entry and 1 to the second, as the
                // summary describes.
                return UInt32.Parse(this["LinkPreference"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("LinkPreference", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveMACAddress()
        {
            RemoveField("MACAddress");
        }

        public virtual bool MACAddressExist
        {
            get
            {
                return ContainsField("MACAddress");
            }
        }

        /// <summary>
        ///MAC Address for the interface (access interface; same as wired or wireless,
        /// whichever is used for AMT at the given time)
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual string MACAddress
        {
            get
            {
                return GetField("MACAddress")[0];
            }
            set
            {
                SetOrAddField("MACAddress", value);
            }
        }

        public virtual void RemovePrimaryDNS()
        {
            RemoveField("PrimaryDNS");
        }

        public virtual bool PrimaryDNSExist
        {
            get
            {
                return ContainsField("PrimaryDNS");
            }
        }

        /// <summary>
        ///The IP address of the network primary Domain Name Server
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual string PrimaryDNS
        {
            get
            {
                return GetField("PrimaryDNS")[0];
            }
            set
            {
                SetOrAddField("PrimaryDNS", value);
            }
        }

        public virtual void RemoveSecondaryDNS()
        {
            RemoveField("SecondaryDNS");
        }

        public virtual bool SecondaryDNSExist
        {
            get
            {
                return ContainsField("SecondaryDNS");
            }
        }

        /// <summary>
        ///The IP address of the network secondary Domain Name Server.  This field
        /// is           nullable.
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual string SecondaryDNS
        {
            get
            {
                return GetField("SecondaryDNS")[0];
            }
            set
            {
                SetOrAddField("SecondaryDNS", value);
            }
        }

        public virtual void RemoveSharedDynamicIP()
        {
            RemoveField("SharedDynamicIP");
        }

        public virtual bool SharedDynamicIPExist
        {
            get
            {
                return ContainsField("SharedDynamicIP");
            }
        }

        /// <summary>
        ///Indicates if AMT is sharing the Dynamic IP address of the host system
        /// </summary>
        /// <value>Cim type is boolean</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual bool SharedDynamicIP
        {
            get
            {
                return Boolean.Parse(this["SharedDynamicIP"][0]);
            }
            set
            {
                SetOrAddField("SharedDynamicIP", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveSharedMAC()
        {
            RemoveField("SharedMAC");
        }

        public virtual bool SharedMACExist
        {
            get
            {
                return ContainsField("SharedMAC");
            }
        }

        /// <summary>
        ///Indicates if AMT is sharing the MAC address of the host LAN interface
        /// </summary>
        /// <value>Cim type is boolean</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual bool SharedMAC
        {
            get
            {
                return Boolean.Parse(this["SharedMAC"][0]);
            }
            set
            {
                SetOrAddField("SharedMAC", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveSharedStaticIp()
        {
            RemoveField("SharedStaticIp");
        }

        public virtual bool SharedStaticIpExist
        {
            get
            {
                return ContainsField("SharedStaticIp");
            }
        }

        /// <summary>
        ///Indicates if AMT is sharing the static IP address of the host LAN interface
        /// </summary>
        /// <value>Cim type is boolean</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual bool SharedStaticIp
        {
            get
            {
                return Boolean.Parse(this["SharedStaticIp"][0]);
            }
            set
            {
                SetOrAddField("SharedStaticIp", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public virtual void RemoveSubnetMask()
        {
            RemoveField("SubnetMask");
        }

        public virtual bool SubnetMaskExist
        {
            get
            {
                return ContainsField("SubnetMask");
            }
        }

        /// <summary>
        ///IPv4 address of the current subnet mask
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual string SubnetMask
        {
            get
            {
                return GetField("SubnetMask")[0];
            }
            set
            {
                SetOrAddField("SubnetMask", value);
            }
        }

        public virtual void RemoveVLANTag()
        {
            RemoveField("VLANTag");
        }

        public virtual bool VLANTagExist
        {
            get
            {
                return ContainsField("VLANTag");
            }
        }

        /// <summary>
        ///The current VLAN tag of AMT. It is assigned by the network administrator. 
        /// Each interface may be tagged to different VLAN for segregation from host
        /// traffic through that interface 
        ///          A value of 0 indicates VLAN support is disabled.
        /// </summary>
        /// <value>Cim type is uint16</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual ushort VLANTag
        {
            get
            {
                // Parsed as ushort, so text above 65535 throws OverflowException instead of being
                // truncated.
                return UInt16.Parse(this["VLANTag"][0], System.Globalization.CultureInfo.InvariantCulture);
            }
            set
            {
                SetOrAddField("VLANTag", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }


        /// <summary>
        /// Request body for SetLinkPreference. It is private, so only that method builds it, and
        /// its fields go under the namespace passed to its constructor.
        /// </summary>
        [Serializable]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EthernetPortSettings", IsNullable=false)]
        private class SetLinkPreference_INPUT : CimParams
        {
            public SetLinkPreference_INPUT(string ns):base(ns){}

            /// <summary>
            ///LinkPreference indicates one of possible entries of the LinkPolicy index,
            /// which is an ordered list of policies that define which interface AMT network
            /// traffic should be routed over, and for how long to wait before taking a
            /// new action, or what action to take. The value 0 at the head of the LinkPolicy
            /// array is the default link policy, which is that the network settings on
            /// the host OS are to be shared with AMT. All other policies are of equal
            /// priority.
            /// </summary>
            /// <value>CimAccess must be java.lang.Long</value>
            /// <value>Cim type is enum8</value>
            [CimField(false /*isKey*/, true /*isRequired*/)]
            public virtual uint LinkPreference
            {
                // Set-only: the value is written into the request and never read back here.
                set
                {
                    SetOrAddField("LinkPreference", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            ///Meaningless if LinkPreference indicates an interface; otherwise dictates
            /// how long to wait (in seconds) before failing over to a new activation state.
            /// </summary>
            /// <value>CimAccess must be java.lang.Long</value>
            /// <value>Cim type is uint32</value>
            [CimField(false /*isKey*/, false /*isRequired*/)]
            public virtual uint Timeout
            {
                set
                {
                    // Seconds, written with the invariant culture; for example, 30 is sent as
                    // "30".
                    SetOrAddField("Timeout", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }

        }

        /// <summary>
        /// Declares no fields, so nothing can be taken from it after the call.
        /// </summary>
        [Serializable]
        [XmlTypeAttribute(AnonymousType=true)]
        [XmlRootAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EthernetPortSettings", IsNullable=false)]
        private class SetLinkPreference_OUTPUT : CimParams
        {
            public SetLinkPreference_OUTPUT():base(""){}

        }


        /// <summary>
        ///Changes the link preference setting on AMT.
        /// <para>
        ///On platforms with AMT, if AMT's network traffic is set to 'Wireless Only.'
        /// The host system OS Network Settings request will be redirected to the Wireless.
        /// Setting the Network policy to Wirless only, by default is set to DHCP. Static
        /// IP setting maybe required. If the network settings request is not redirected
        /// to the wireless, the SOL/IDER will stop working.
        /// </para>
        /// </summary>
        /// <param name="inLinkPreference">LinkPreference indicates one of possible entries of the LinkPolicy index, * which is an ordered list of policies that define which interface AMT network * traffic should be routed over, and for how long to wait before taking a * new action, or what action to take. The value 0 at the head of the LinkPolicy * array is the default link policy, which is that the network settings on * the host OS are to be shared with AMT. All other policies are of equal * priority. * </param>
        /// <param name="inTimeout">Meaningless if LinkPreference indicates an interface; otherwise dictates * how long to wait (in seconds) before failing over to a new activation state. * </param>
        public virtual uint SetLinkPreference(uint? inLinkPreference, uint? inTimeout)
        {
            // The class XML namespace is passed so the parameters match the XmlRoot namespace
            // above.
            SetLinkPreference_INPUT inArr = new SetLinkPreference_INPUT(XmlNamespace);
            // A null argument leaves that parameter out of the request instead of sending 0.
            if (inLinkPreference.HasValue) inArr.LinkPreference=(inLinkPreference.Value);
            if (inTimeout.HasValue) inArr.Timeout=(inTimeout.Value);
            SetLinkPreference_OUTPUT outObj = new SetLinkPreference_OUTPUT();
            // Nothing is read from outObj after the call; the method result is only the returned
            // value.
            return Invoke("SetLinkPreference", inArr, out outObj);
        }

        /// <summary>
        /// cimKeys is passed through to the generic Enumerate, and the returned list is wrapped in
        /// a Collection.
        /// </summary>
        public static Collection<AMT_EthernetPortSettings> Enumerate(Intel.Manageability.WSManagement.IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_EthernetPortSettings>(Enumerate<AMT_EthernetPortSettings>(client, cimKeys));
        }

        public static Collection<AMT_EthernetPortSettings> Enumerate(Intel.Manageability.WSManagement.IWSManClient client)
        {
            return new Collection<AMT_EthernetPortSettings>(Enumerate<AMT_EthernetPortSettings>(client));
        }

        /// <summary>
        /// Static and keyless: it acts through the client, not on the fields of an instance.
        /// </summary>
        public static void Delete(Intel.Manageability.WSManagement.IWSManClient client)
        {
            Delete<AMT_EthernetPortSettings>(client);
        }

        /// <summary>
        /// Hides the base CimKeys with new, so callers can set InstanceID by name when building
        /// keys for Enumerate.
        /// </summary>
        public new class CimKeys : CIM_SettingData.CimKeys
        {
            /// <summary>
            ///Identifier for this instance of AMT_EthernetPortSettings, is a key field
            /// </summary>
            public virtual string InstanceID { get { return GetKey("InstanceID"); } set { SetOrAddKey("InstanceID", value); } }

            public CimKeys(){}
        }
    }
}
