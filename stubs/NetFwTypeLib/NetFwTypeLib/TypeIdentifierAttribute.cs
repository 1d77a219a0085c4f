// Part of the stand-in for the Windows Firewall COM library (NetFwTypeLib).
using System;

namespace NetFwTypeLib
{
    /// <summary>
    /// The interop declarations carry [TypeIdentifier], which marks a type copied in from a COM
    /// library. Here they are the library itself, so this attribute of the same name, found first
    /// in this namespace, leaves them ordinary types that the project can reference.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Struct | AttributeTargets.Delegate, Inherited = false)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute()
        {
        }

        public TypeIdentifierAttribute(string scope, string identifier)
        {
        }
    }
}
