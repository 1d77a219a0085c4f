/*
 * Converts AccessRights to an int bit mask and back, reading each property's BitPositionAttribute
 * by reflection. Every public property of AccessRights must carry the attribute, or the cast
 * result is null and reading its BitPosition throws. Round-tripping keeps only the bits that have
 * a property.
 */
using System.Reflection;

namespace MeshServersCommon.code.AccessRight.Model
{
    public static class AccessRightsExtension
    {
        public static int ToInt(this AccessRights accessRights)
        {
            var value = 0;

            // Assign each right with appropriate bit as power of 2
            foreach (var prop in typeof(AccessRights).GetProperties())
            {
                var attribute = (BitPositionAttribute)prop.GetCustomAttribute(typeof(BitPositionAttribute));
                // Bit 3 (Wmi) gives 1 << 3 = 8; Kvm plus Wmi yields 1 | 8 = 9.
                var power = 1 << attribute.BitPosition;
                if ((bool)prop.GetValue(accessRights))
                {
                    // Add to bit position
                    value |= power;
                }
            }

            return value;
        }

        public static AccessRights ToObject(this int value)
        {
            var accessRights = new AccessRights(false);

            // Set each right with appropriate bit as power of 2
            foreach (var prop in typeof(AccessRights).GetProperties())
            {
                var attribute = (BitPositionAttribute)prop.GetCustomAttribute(typeof(BitPositionAttribute));
                var power = 1 << attribute.BitPosition;

                // Each flag is written explicitly from its bit, so flags from the default
                // constructor never leak through.
                prop.SetValue(accessRights, (value & power) != 0);
            }

            return accessRights;
        }
    }
}
