/*
 * Models a dependency association between two CIM references, Antecedent and Dependent, both
 * marked as keys. The field store holds each reference as serialized text. The setters call
 * Serialize(false), and the getters rebuild a CimReference from the first stored string, the field
 * name and this object's XmlNamespace. The nested CimKeys class exposes the same two references as
 * keys, but it goes through Serialize(true) and CimReference.Deserialize, so the field and key
 * forms are produced by different calls.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_FilterInSystemDefensePolicy")]
    [XmlRootAttribute("AMT_FilterInSystemDefensePolicy", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_FilterInSystemDefensePolicy", IsNullable=false)]
    public class AMT_FilterInSystemDefensePolicy : CIM_Dependency
    {
        public AMT_FilterInSystemDefensePolicy(){}

        public AMT_FilterInSystemDefensePolicy(string xml): base((Intel.Manageability.WSManagement.IWSManClient)null)
        {
            Deserialize(xml);
        }

        public AMT_FilterInSystemDefensePolicy(Intel.Manageability.WSManagement.IWSManClient client) : base(client){}

        /// <summary>
        ///Antecedent is a key field
        /// </summary>
        /// <value>Cim type is reference</value>
        [CimField(true /*isKey*/, false /*isRequired*/)]
        public override CimReference Antecedent
        {
            get
            {
                // Reads the first stored string. This class has no Exist member for Antecedent.
                string value = GetField("Antecedent")[0];
                // A new CimReference is built on every get, so changes to the returned object are
                // not stored; assign through the setter to change the field.
                return new CimReference("Antecedent", XmlNamespace, value);
            }
            set
            {
                // The field form is written with Serialize(false), while the key form in CimKeys
                // uses Serialize(true).
                SetOrAddField("Antecedent", value.Serialize(false));
            }
        }

        /// <summary>
        ///Dependent is a key field
        /// </summary>
        /// <value>Cim type is reference</value>
        [CimField(true /*isKey*/, false /*isRequired*/)]
        public override CimReference Dependent
        {
            get
            {
                string value = GetField("Dependent")[0];
                // Built the same way as Antecedent, with "Dependent" as the reference name.
                return new CimReference("Dependent", XmlNamespace, value);
            }
            set
            {
                SetOrAddField("Dependent", value.Serialize(false));
            }
        }



        public static Collection<AMT_FilterInSystemDefensePolicy> Enumerate(Intel.Manageability.WSManagement.IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_FilterInSystemDefensePolicy>(Enumerate<AMT_FilterInSystemDefensePolicy>(client, cimKeys));
        }

        public static Collection<AMT_FilterInSystemDefensePolicy> Enumerate(Intel.Manageability.WSManagement.IWSManClient client)
        {
            return new Collection<AMT_FilterInSystemDefensePolicy>(Enumerate<AMT_FilterInSystemDefensePolicy>(client));
        }

        public static void Delete(Intel.Manageability.WSManagement.IWSManClient client)
        {
            Delete<AMT_FilterInSystemDefensePolicy>(client);
        }

        /// <summary>
        /// Hides CIM_Dependency.CimKeys and redeclares Antecedent and Dependent as key accessors.
        /// </summary>
        new public class CimKeys : CIM_Dependency.CimKeys
        {
            /// <summary>
            /// The getter runs the stored key text through CimReference.Deserialize, and the setter
            /// writes with Serialize(true), unlike the field property above.
            /// </summary>
            public virtual CimReference Antecedent { get { return CimReference.Deserialize(GetKey("Antecedent")); } set { SetOrAddKey("Antecedent", value.Serialize(true)); } }
            public virtual CimReference Dependent { get { return CimReference.Deserialize(GetKey("Dependent")); } set { SetOrAddKey("Dependent", value.Serialize(true)); } }
        }
    }
}
