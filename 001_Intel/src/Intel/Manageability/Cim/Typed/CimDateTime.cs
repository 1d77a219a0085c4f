using System;
using System.Globalization;
using System.Security;
using System.Xml;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// A CIM datetime value: a point in time (CIMDateTimeAbsolute) or a length of time
    /// (CimDateTimeInterval). In WS-Management XML it is an element of the WS-CIM common namespace
    /// that holds an xs:dateTime (Datetime) or an xs:duration (Interval); the MOF text form
    /// (yyyymmddhhmmss.mmmmmmsutc, or ddddddddhhmmss.mmmmmm:000 for an interval) is read too.
    /// </summary>
    [Serializable]
    public abstract class CimDateTime
    {
        public const string COMMON_NAMESPACE = "http://schemas.dmtf.org/wbem/wscim/1/common";

        /// <summary>
        /// Reads a datetime field value: the WS-CIM element, or the bare text.
        /// </summary>
        public static CimDateTime Parse(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            string text = value.Trim();
            string element = null;
            if (text.StartsWith("<", StringComparison.Ordinal))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(text);
                element = doc.DocumentElement.LocalName;
                text = doc.DocumentElement.InnerText.Trim();
            }
            if (element == "Interval" || text.StartsWith("P", StringComparison.Ordinal) || IsMofInterval(text))
            {
                return new CimDateTimeInterval(text);
            }
            return new CIMDateTimeAbsolute(text);
        }

        private static bool IsMofInterval(string text)
        {
            return text.Length == 25 && text[21] == ':';
        }

        /// <summary>
        /// The value as the text of its WS-CIM element.
        /// </summary>
        public abstract string StringValue();

        /// <summary>
        /// The name of the WS-CIM element that holds the value.
        /// </summary>
        protected abstract string ElementName { get; }

        /// <summary>
        /// The value as the WS-CIM element that a datetime field holds.
        /// </summary>
        public override string ToString()
        {
            return "<" + ElementName + " xmlns=\"" + COMMON_NAMESPACE + "\">" + SecurityElement.Escape(StringValue()) + "</" + ElementName + ">";
        }

        protected static int ParseDigits(string text, int start, int length)
        {
            return int.Parse(text.Substring(start, length), NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
