/*
 * Converts AccessRights to and from its packed integer form. It reflects over every public
 * property and uses the bit position from that property's BitPositionAttribute.
 */
using System;
using System.Reflection;

namespace MeshWebCore.WebApi.V13.Models
{
    public static class AccessRightsExtension
    {
        public static int ToInt(this AccessRights accessRights)
        {
            var result = 0;
            foreach (var prop in typeof(AccessRights).GetProperties())
            {
                // attr is used without a null check, so each public property of AccessRights must
                // carry the attribute.
                var attr = (BitPositionAttribute)Attribute.GetCustomAttribute(prop, typeof(BitPositionAttribute));
                int bit = 1 << attr.BitPosition;

                // Example: with only HasKvmAccess and HasFilesAccess true, the result is 1 | 4 =
                // 5.
                if ((bool)prop.GetValue(accessRights))
                {
                    result |= bit;
                }
            }
            return result;
        }

        public static AccessRights ToObject(this int value)
        {
            AccessRights accessRights = new AccessRights();
            foreach (var prop in typeof(AccessRights).GetProperties())
            {
                var attr = (BitPositionAttribute)Attribute.GetCustomAttribute(prop, typeof(BitPositionAttribute));
                int bit = 1 << attr.BitPosition;

                // Every property is assigned, so clear bits reset their flags. Bits above position
                // 9 have no property and are dropped.
                bool isSet = (value & bit) != 0;
                prop.SetValue(accessRights, isSet);
            }
            return accessRights;
        }
    }
}
