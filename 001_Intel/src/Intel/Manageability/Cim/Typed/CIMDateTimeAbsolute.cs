using System;
using System.Globalization;
using System.Xml;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// A point in time, with the offset from UTC it was given in.
    /// </summary>
    [Serializable]
    public class CIMDateTimeAbsolute : CimDateTime
    {
        private readonly DateTimeOffset _value;

        /// <summary>
        /// Reads an xs:dateTime ("2024-05-01T10:20:30Z") or a MOF datetime
        /// ("20240501102030.000000+000", the offset in minutes).
        /// </summary>
        public CIMDateTimeAbsolute(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            value = value.Trim();
            if (value.Length == 25 && value[14] == '.' && (value[21] == '+' || value[21] == '-'))
            {
                int offset = ParseDigits(value, 22, 3) * (value[21] == '-' ? -1 : 1);
                _value = new DateTimeOffset(ParseDigits(value, 0, 4), ParseDigits(value, 4, 2), ParseDigits(value, 6, 2),
                    ParseDigits(value, 8, 2), ParseDigits(value, 10, 2), ParseDigits(value, 12, 2), TimeSpan.FromMinutes(offset))
                    .AddTicks(ParseDigits(value, 15, 6) * 10L);
            }
            else
            {
                _value = XmlConvert.ToDateTimeOffset(value);
            }
        }

        protected override string ElementName
        {
            get { return "Datetime"; }
        }

        /// <summary>
        /// The xs:dateTime text, accurate to the second ("Z" for UTC).
        /// </summary>
        public override string StringValue()
        {
            string text = _value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
            if (_value.Offset == TimeSpan.Zero)
            {
                return text + "Z";
            }
            return text + _value.ToString("zzz", CultureInfo.InvariantCulture);
        }
    }
}
