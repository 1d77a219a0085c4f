/*
 * Extends CIM_LogicalElement with one boolean field, IsNegated, stored in the inherited field
 * store as the text "true" or "false". RemoveIsNegated and IsNegatedExist use the same field name
 * as the property. Static Enumerate and Delete delegate to the generic base methods for this type.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Untyped;

namespace Intel.Manageability.Cim.Typed
{
    [Serializable]
    [XmlTypeAttribute(Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_FilterEntryBase")]
    [XmlRootAttribute("AMT_FilterEntryBase", Namespace="http://intel.com/wbem/wscim/1/amt-schema/1/AMT_FilterEntryBase", IsNullable=false)]
    public class AMT_FilterEntryBase : CIM_LogicalElement
    {
        public AMT_FilterEntryBase(){}

        public AMT_FilterEntryBase(string xml): base((Intel.Manageability.WSManagement.IWSManClient)null)
        {
            Deserialize(xml);
        }

        public AMT_FilterEntryBase(Intel.Manageability.WSManagement.IWSManClient client) : base(client){}

        public virtual void RemoveIsNegated()
        {
            RemoveField("IsNegated");
        }

        public virtual bool IsNegatedExist
        {
            get
            {
                return ContainsField("IsNegated");
            }
        }

        /// <summary>
        ///Is the filter negated
        /// </summary>
        /// <value>Cim type is boolean</value>
        [CimField(false /*isKey*/, false /*isRequired*/)]
        public virtual bool IsNegated
        {
            get
            {
                // Boolean.Parse accepts "true" or "false" in any letter case, with surrounding
                // whitespace allowed. Any other text throws FormatException.
                return Boolean.Parse(this["IsNegated"][0]);
            }
            set
            {
                // Boolean.ToString gives "True" or "False"; lowering it with the invariant culture
                // stores "true" or "false", the lowercase XML Schema boolean form.
                SetOrAddField("IsNegated", value.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture));
            }
        }



        public static Collection<AMT_FilterEntryBase> Enumerate(Intel.Manageability.WSManagement.IWSManClient client, CimBase.CimKeys cimKeys)
        {
            return new Collection<AMT_FilterEntryBase>(Enumerate<AMT_FilterEntryBase>(client, cimKeys));
        }

        /// <summary>
        /// Enumerates with no keys passed.
        /// </summary>
        public static Collection<AMT_FilterEntryBase> Enumerate(Intel.Manageability.WSManagement.IWSManClient client)
        {
            return new Collection<AMT_FilterEntryBase>(Enumerate<AMT_FilterEntryBase>(client));
        }

        public static void Delete(Intel.Manageability.WSManagement.IWSManClient client)
        {
            Delete<AMT_FilterEntryBase>(client);
        }

        public new class CimKeys : CIM_LogicalElement.CimKeys
        {
        }
    }
}
