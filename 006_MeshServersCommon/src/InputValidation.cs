/*
 * Format checks for two kinds of client-supplied strings, an endpoint id and an AJAX cookie value.
 * Both accept null or empty input as safe.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace MeshServersCommon
{
    public class InputValidation
    {
        /// <summary>
        /// Anything else must be exactly 64 hexadecimal characters. Both checks always run and
        /// either one can reject, so "abc" fails on length alone.
        /// </summary>
        public static Boolean IsEndpointIdSafe(String id)
        {
            Boolean ret_val = true;

            if(string.IsNullOrEmpty(id)) //empty id allowed
            {
                ret_val = true;
            }
            else
            {
                if (id.Length != 64) //should have 64 characters
                {
                    ret_val = false;
                }

                Regex checker = new Regex("^[a-fA-F0-9]*$");
                if (!checker.IsMatch(id)) //should be a set of HEX characters
                {
                    ret_val = false;
                }
            }

            return ret_val;
        }

        /// <summary>
        /// A non-empty value passes if it is 32 alphanumerics, or if it has another length, starts
        /// with MRC and uses only alphanumerics, @, $ and =. A 32-character value is judged only by
        /// the first rule, so one that starts with MRC but contains = is rejected.
        /// </summary>
        public static Boolean IsAJAXCookieSafe(String value)
        {
            var ret_val = false;
            if (string.IsNullOrEmpty(value)) //empty value allowed
            {
                ret_val = true;
            }
            else
            {
                if (value.Length == 32) // should be of length 32
                {
                    Regex checker = new Regex("^[a-zA-Z0-9]*$");
                    if (checker.IsMatch(value)) // should be alphanumeric only
                    {
                        ret_val = true;
                    }
                } else if (value.StartsWith("MRC") && new Regex("^[a-zA-Z0-9@$=]*$").IsMatch(value))
                {
                    ret_val = true;
                }

            }
            return ret_val;
        }
    }
}
