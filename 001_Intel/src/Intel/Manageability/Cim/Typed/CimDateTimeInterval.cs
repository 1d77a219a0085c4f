using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Intel.Manageability.Cim.Typed
{
    /// <summary>
    /// A length of time in years, months, days, hours, minutes, seconds and milliseconds.
    /// </summary>
    [Serializable]
    public class CimDateTimeInterval : CimDateTime
    {
        private static readonly Regex Duration = new Regex(
            @"^P(?:(\d+)Y)?(?:(\d+)M)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)(?:\.(\d+))?S)?)?$",
            RegexOptions.CultureInvariant);

        public CimDateTimeInterval(int years, int months, int days, int hours, int minutes, int seconds, int milliseconds)
        {
            Years = years;
            Months = months;
            Days = days;
            Hours = hours;
            Minutes = minutes;
            Seconds = seconds;
            Milliseconds = milliseconds;
        }

        /// <summary>
        /// Reads an xs:duration ("P1DT2H3M") or a MOF interval ("00000001020300.000000:000").
        /// </summary>
        public CimDateTimeInterval(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            value = value.Trim();
            if (value.Length == 25 && value[14] == '.' && value[21] == ':')
            {
                Days = ParseDigits(value, 0, 8);
                Hours = ParseDigits(value, 8, 2);
                Minutes = ParseDigits(value, 10, 2);
                Seconds = ParseDigits(value, 12, 2);
                Milliseconds = ParseDigits(value, 15, 6) / 1000;
                return;
            }
            Match match = Duration.Match(value);
            if (!match.Success || value == "P" || value.EndsWith("T", StringComparison.Ordinal))
            {
                throw new FormatException("Not a CIM interval: " + value);
            }
            Years = Group(match, 1);
            Months = Group(match, 2);
            Days = Group(match, 3);
            Hours = Group(match, 4);
            Minutes = Group(match, 5);
            Seconds = Group(match, 6);
            if (match.Groups[7].Success)
            {
                Milliseconds = (int)Math.Round(double.Parse("0." + match.Groups[7].Value, CultureInfo.InvariantCulture) * 1000);
            }
        }

        public int Years { get; private set; }

        public int Months { get; private set; }

        public int Days { get; private set; }

        public int Hours { get; private set; }

        public int Minutes { get; private set; }

        public int Seconds { get; private set; }

        public int Milliseconds { get; private set; }

        protected override string ElementName
        {
            get { return "Interval"; }
        }

        /// <summary>
        /// The xs:duration text; years and months appear only when set.
        /// </summary>
        public override string StringValue()
        {
            StringBuilder sb = new StringBuilder("P");
            if (Years != 0)
            {
                sb.Append(Years.ToString(CultureInfo.InvariantCulture)).Append('Y');
            }
            if (Months != 0)
            {
                sb.Append(Months.ToString(CultureInfo.InvariantCulture)).Append('M');
            }
            sb.Append(Days.ToString(CultureInfo.InvariantCulture)).Append("DT");
            sb.Append(Hours.ToString(CultureInfo.InvariantCulture)).Append('H');
            sb.Append(Minutes.ToString(CultureInfo.InvariantCulture)).Append('M');
            sb.Append(Seconds.ToString(CultureInfo.InvariantCulture));
            if (Milliseconds != 0)
            {
                sb.Append('.').Append(Milliseconds.ToString("000", CultureInfo.InvariantCulture));
            }
            sb.Append('S');
            return sb.ToString();
        }

        private static int Group(Match match, int index)
        {
            return match.Groups[index].Success ? int.Parse(match.Groups[index].Value, CultureInfo.InvariantCulture) : 0;
        }
    }
}
