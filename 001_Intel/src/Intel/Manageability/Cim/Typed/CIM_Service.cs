/*
 * Models a CIM service on top of CIM_EnabledLogicalElement, storing every property as text in the
 * inherited field store. Four string properties are marked CimField(true, true):
 * CreationClassName, Name, SystemCreationClassName and SystemName. These are exactly the ones the
 * nested CimKeys exposes, so they are the values used to select a service. The remaining
 * properties are optional, each with an Exist check and a Remove method. StartService and
 * StopService call the like-named CIM methods through Invoke, using private parameter classes that
 * carry only an XML namespace.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Reflection;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Untyped;
using System.Globalization;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Service")]
    [XmlRootAttribute("CIM_Service", Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Service", IsNullable = false)]
    public class CIM_Service : CIM_EnabledLogicalElement
    {
        public CIM_Service()
        {
        }
        /// <summary>
        /// Casting null to IWSManClient fixes which base constructor runs; the instance then gets
        /// its state from Deserialize alone, with no client.
        /// </summary>
        public CIM_Service(string xml)
            : base(null as IWSManClient)
        {
            this.Deserialize(xml);
        }
        public CIM_Service(IWSManClient client)
            : base(client)
        {
        }
        [CimField(true, true)]
        public virtual string CreationClassName
        {
            get
            {
                // Returns the first stored value unchanged.
                string result = base.GetField("CreationClassName")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("CreationClassName", value);
            }
        }
        [CimField(true, true)]
        public override string Name
        {
            get
            {
                string result = base.GetField("Name")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("Name", value);
            }
        }

    /// <summary>
    /// PrimaryOwnerContact, PrimaryOwnerName, StartMode and Started each pair a Remove method with
    /// an Exist check over the same field name, so callers can test for a field before reading it.
    /// </summary>
    public virtual void RemovePrimaryOwnerContact()
    {
        this.RemoveField("PrimaryOwnerContact");
    }

    public virtual bool PrimaryOwnerContactExist
    {
        get
        {
            return this.ContainsField("PrimaryOwnerContact");
        }
    }
        [CimField(false, false)]
        public virtual string PrimaryOwnerContact
        {
            get
            {
                string result = base.GetField("PrimaryOwnerContact")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("PrimaryOwnerContact", value);
            }
        }

    public virtual void RemovePrimaryOwnerName()
    {
        this.RemoveField("PrimaryOwnerName");
    }

    public virtual bool PrimaryOwnerNameExist
    {
        get
        {
            return this.ContainsField("PrimaryOwnerName");
        }
    }
        [CimField(false, false)]
        public virtual string PrimaryOwnerName
        {
            get
            {
                string result = base.GetField("PrimaryOwnerName")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("PrimaryOwnerName", value);
            }
        }

    public virtual void RemoveStartMode()
    {
        this.RemoveField("StartMode");
    }

    public virtual bool StartModeExist
    {
        get
        {
            return this.ContainsField("StartMode");
        }
    }
        [CimField(false, false)]
        public virtual string StartMode
        {
            get
            {
                string result = base.GetField("StartMode")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("StartMode", value);
            }
        }

    public virtual void RemoveStarted()
    {
        this.RemoveField("Started");
    }

    public virtual bool StartedExist
    {
        get
        {
            return this.ContainsField("Started");
        }
    }
        [CimField(false, false)]
        public virtual bool Started
        {
            get
            {
                string value = base["Started"][0];
                // bool.Parse ignores case and surrounding whitespace, so stored "true", "True" or
                // " FALSE " all parse, while "1" or "0" throw FormatException.
                return bool.Parse(value);
            }
            set
            {
                // bool.ToString gives "True" or "False". Lowering it with the invariant culture
                // stores "true" or "false", the lexical form XML Schema uses for booleans.
                base.SetOrAddField("Started", value.ToString().ToLower(CultureInfo.InvariantCulture));
            }
        }
        [CimField(true, true)]
        public virtual string SystemCreationClassName
        {
            get
            {
                string result = base.GetField("SystemCreationClassName")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("SystemCreationClassName", value);
            }
        }
        [CimField(true, true)]
        public virtual string SystemName
        {
            get
            {
                string result = base.GetField("SystemName")[0];
                return result;
            }
            set
            {
                base.SetOrAddField("SystemName", value);
            }
        }

        public virtual uint StartService()
        {
            // The input carries only XmlNamespace, since StartService takes no arguments.
            StartService_INPUT input = new StartService_INPUT(XmlNamespace);
            StartService_OUTPUT output;
            // The output parameters come back from Invoke but are not read; the method returns the
            // uint result of the remote StartService call as given by Invoke.
            return this.Invoke("StartService", input, out output);
        }

        public virtual uint StopService()
        {
            StopService_INPUT input = new StopService_INPUT(XmlNamespace);
            StopService_OUTPUT output;
            // Same pattern as StartService, with the StopService method name and its own parameter
            // classes.
            return this.Invoke("StopService", input, out output);
        }

        public static Collection<CIM_Service> Enumerate(IWSManClient client, CimBase.CimKeys cimKeys)
        {
            // Wraps the generic base result in a Collection. A CIM_Service.CimKeys can be passed
            // to select by its four key properties.
            return new Collection<CIM_Service>(Enumerate<CIM_Service>(client, cimKeys));
        }

        public static Collection<CIM_Service> Enumerate(IWSManClient client)
        {
            return new Collection<CIM_Service>(Enumerate<CIM_Service>(client));
        }

        public static void Delete(IWSManClient client)
        {
            // Passes only the client and the type to the generic base Delete.
            Delete<CIM_Service>(client);
        }

        /// <summary>
        /// Serialized as an anonymous XML type rooted in the CIM_Service schema namespace; the
        /// constructor hands the caller's namespace to CimParams.
        /// </summary>
        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Service", IsNullable = false)]
        private class StartService_INPUT : CimParams
        {
            public StartService_INPUT(string ns)
                : base(ns)
            {
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Service", IsNullable = false)]
        private class StartService_OUTPUT : CimParams
        {
            /// <summary>
            /// Parameterless, and passes an empty namespace string to CimParams, unlike the input
            /// class, which takes the caller's namespace.
            /// </summary>
            public StartService_OUTPUT()
                : base("")
            {
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Service", IsNullable = false)]
        private class StopService_INPUT : CimParams
        {
            public StopService_INPUT(string ns)
                : base(ns)
            {
            }
        }

        [Serializable]
        [XmlTypeAttribute(AnonymousType = true)]
        [XmlRootAttribute(Namespace = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Service", IsNullable = false)]
        private class StopService_OUTPUT : CimParams
        {
            public StopService_OUTPUT()
                : base("")
            {
            }
        }

        /// <summary>
        /// Declared new to hide the inherited nested CimKeys while deriving from it, so keys
        /// defined by the base class stay reachable alongside the four added here.
        /// </summary>
        public new class CimKeys : CIM_EnabledLogicalElement.CimKeys
        {
            public virtual string CreationClassName
            {
                get
                {
                    return base.GetKey("CreationClassName");
                }
                set
                {
                    // Key values are stored as plain strings with no conversion.
                    SetOrAddKey("CreationClassName", value);
                }
            }

            public virtual string Name
            {
                get
                {
                    return base.GetKey("Name");
                }
                set
                {
                    SetOrAddKey("Name", value);
                }
            }

            public virtual string SystemCreationClassName
            {
                get
                {
                    return base.GetKey("SystemCreationClassName");
                }
                set
                {
                    SetOrAddKey("SystemCreationClassName", value);
                }
            }

            public virtual string SystemName
            {
                get
                {
                    return base.GetKey("SystemName");
                }
                set
                {
                    SetOrAddKey("SystemName", value);
                }
            }

            public CimKeys()
            {
            }
        }
    }
}
