using System;
using System.Globalization;

namespace Intel.Manageability.Cim
{
    /// <summary>
    /// Converts the string values of an array field to typed arrays and back, in the text forms of
    /// the XML schema (invariant culture, lower case booleans).
    /// </summary>
    public static class CimTypesUtils
    {
        public static T[] StringArrayToArray<T>(string[] values)
        {
            if (values == null)
            {
                return null;
            }
            T[] result = new T[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = (T)FromString(typeof(T), values[i]);
            }
            return result;
        }

        public static string[] ArrayToStringArray<T>(T[] values)
        {
            if (values == null)
            {
                return null;
            }
            string[] result = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = ToString(values[i]);
            }
            return result;
        }

        private static object FromString(Type type, string value)
        {
            if (type == typeof(string))
            {
                return value;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (type == typeof(byte[]))
            {
                return Convert.FromBase64String(value);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string ToString(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is bool)
            {
                return ((bool)value) ? "true" : "false";
            }
            if (value is byte[])
            {
                return Convert.ToBase64String((byte[])value);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
