/*
 * Extends CIM_Service with one string field, DefaultCommunityString, held in the inherited field
 * store. Its Remove and Exist members use the same field name. Static Enumerate and Delete pass
 * through to the generic base methods for this type.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EventManagerService")]
    [XmlRootAttribute("AMT_EventManagerService", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EventManagerService", IsNullable=false)]
    public class AMT_EventManagerService : CIM_Service
    {
        public AMT_EventManagerService(){}

        /// <summary>
        /// The base is constructed with a null client before Deserialize runs, so the instance
        /// holds data from the text but no client.
        /// </summary>
        public AMT_EventManagerService(string xml): base((Intel.Manageability.WSManagement.IWSManClient)null)
        {
            Deserialize(xml);
        }

        public AMT_EventManagerService(Intel.Manageability.WSManagement.IWSManClient client) : base(client){}

        public virtual void RemoveDefaultCommunityString()
        {
            RemoveField("DefaultCommunityString");
        }

        public virtual bool DefaultCommunityStringExist
        {
            get
            {
                return ContainsField("DefaultCommunityString");
            }
        }

        /// <summary>
        ///Default community string to be used with alert subscribers
        /// </summary>
        /// <value>Cim type is string</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual string DefaultCommunityString
        {
            get
            {
                // Returns the first stored value without parsing. Absence is not checked here, so
                // test DefaultCommunityStringExist first when unsure.
                return GetField("DefaultCommunityString")[0];
            }
            set
            {
                // The string is stored as given, with no conversion.
                SetOrAddField("DefaultCommunityString", value);
            }
        }



        /// <summary>
        /// Hands the keys to the generic Enumerate and wraps the result in a Collection of this
        /// type.
        /// </summary>
        public static Collection<AMT_EventManagerService> Enumerate(Intel.Manageability.WSManagement.IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_EventManagerService>(Enumerate<AMT_EventManagerService>(client, cimKeys));
        }

        public static Collection<AMT_EventManagerService> Enumerate(Intel.Manageability.WSManagement.IWSManClient client)
        {
            return new Collection<AMT_EventManagerService>(Enumerate<AMT_EventManagerService>(client));
        }

        public static void Delete(Intel.Manageability.WSManagement.IWSManClient client)
        {
            Delete<AMT_EventManagerService>(client);
        }

        /// <summary>
        /// Adds nothing to CIM_Service.CimKeys, so the keys are those inherited.
        /// </summary>
        public new class CimKeys : CIM_Service.CimKeys
        {
        }
    }
}
