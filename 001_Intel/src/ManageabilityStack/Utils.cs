using System;
using System.Collections;
using System.Text;

namespace ManageabilityStack
{
    public class Utils
    {
        /// <summary>
        /// Returns null for null and "Not Specified" when nothing is left after cleaning. For
        /// example, "Intel(R) Core\0xx" becomes "Intel® Core".
        /// </summary>
        public static string FilterStr(string s)
        {
            // If the string is null, leave it null
            if (s == null)
                return s;

            // This is to deal with some firmware bugs that return strings with extra data. We just cut off the string at the terminator
            if (s.IndexOf('\0') >= 0)
                s = s.Substring(0, s.IndexOf('\0'));

            // Replace extended ASCII characters
            s = s.Replace("(R)", "®").Replace("(C)", "©").Replace("(r)", "®").Replace("(tm)", "").Replace("(TM)", "").Trim();

            // If the string is empty, make it some special string.
            if (s.Length == 0)
                s = "Not Specified";

            return s;
        }

        /// <summary>
        /// Returns an empty string for null. Each byte becomes two uppercase hex digits, so {0x0A,
        /// 0xFF} becomes "0AFF".
        /// </summary>
        public static string BytesToHex(byte[] buf)
        {
            if (buf == null)
                return "";
            StringBuilder sb = new StringBuilder(buf.Length * 3);
            foreach (byte b in buf)
                sb.Append(b.ToString("X02"));
            return sb.ToString();
        }

        public static byte[] HexToBytes(string hex)
        {
            // The input is upper-cased so that lowercase digits are accepted. A null input throws.
            hex = hex.ToUpper();

            bool first = true;
            byte next = 0;
            ArrayList bytes = new ArrayList();

            foreach (char c in hex)
            {
                // We are just ignoring all characters that are not [0-9] and [A-F]
                if ((c >= '0') && (c <= '9'))
                {
                    next += (byte)(c - '0');
                }
                else if ((c >= 'A') && (c <= 'F'))
                {
                    next += (byte)(c - 'A' + 10);
                }
                else
                    continue;

                // The first digit of a pair is shifted into the high nibble, and the byte is
                // stored when the second digit arrives. A final unpaired digit is dropped, so
                // "ABC" gives {0xAB}.
                if (first)
                {
                    next *= 16;
                    first = false;
                }
                else
                {
                    bytes.Add(next);
                    next = 0;
                    first = true;
                }
            }

            return (byte[])bytes.ToArray(typeof(byte));
        }

        // Return true if the passphrase is valid
        public static bool CheckPassPhrase(string passPhrase)
        {
            // Length must be 8 to 63 characters. A null passphrase throws.
            if (passPhrase.Length < 8 || passPhrase.Length > 63)
                return false;

            bool asciiOnly = true;
            bool oneDigit = false;
            bool oneSymbol = false;
            bool oneCap = false;
            bool oneLower = false;

            foreach (char c in passPhrase)
            {
                // Must be printable ASCII and cannot contain : , or "
                if (c < 32 || c > 126 || c == ':' || c == ',' || c == '"')
                    asciiOnly = false;
                else if (c >= '0' && c <= '9')
                    oneDigit = true;
                else if ((c > 32 && c < '0') ||
                    (c > '9' && c < 'A') ||
                    (c > 'Z' && c < '_') ||
                    c == '`' ||
                    (c > 'z' && c < 127))
                    oneSymbol = true;
                else if (c >= 'a' && c <= 'z')
                    oneLower = true;
                else if (c >= 'A' && c <= 'Z')
                    oneCap = true;
            }

            return (asciiOnly && oneDigit && oneSymbol && oneLower && oneCap);
        }

        /// <summary>
        /// The result is truncated toward zero. Times before 1970 or after the UInt32 range do not
        /// produce a meaningful count.
        /// </summary>
        public static UInt32 DateToClock(DateTime time)
        {
            // Seconds since 1970
            return (UInt32)time.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
