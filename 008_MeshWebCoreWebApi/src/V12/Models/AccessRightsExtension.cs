/*
 * Converts AccessRights to and from its integer mask by reflecting over the public properties and
 * shifting 1 left by each property's BitPosition.
 */
using System.Reflection;

namespace MeshWebCore.WebApi.V12.Models
{
    public static class AccessRightsExtension
    {
        /// <summary>
        /// Relies on every public property carrying BitPositionAttribute and holding a bool.
        /// Example: with only Kvm and Wmi set, the result is 1 | 8 = 9.
        /// </summary>
        public static int ToInt(this AccessRights accessRights)
        {
            int result = 0;
            PropertyInfo[] properties = typeof(AccessRights).GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                var attribute = prop.GetCustomAttribute(typeof(BitPositionAttribute)) as BitPositionAttribute;
                int bitValue = 1 << attribute.BitPosition;

                if ((bool)prop.GetValue(accessRights))
                {
                    result |= bitValue;
                }
            }

            return result;
        }

        /// <summary>
        /// Sets every property from its bit, so 9 yields Kvm and Wmi true and all others false.
        /// Bits without a matching property are ignored.
        /// </summary>
        public static AccessRights ToObject(this int value)
        {
            AccessRights objInstance = new AccessRights(policyEnabled: false);
            PropertyInfo[] properties = typeof(AccessRights).GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                var attribute = prop.GetCustomAttribute(typeof(BitPositionAttribute)) as BitPositionAttribute;
                int bitValue = 1 << attribute.BitPosition;

                prop.SetValue(objInstance, (value & bitValue) != 0);
            }

            return objInstance;
        }
    }
}
