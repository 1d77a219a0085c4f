using System;

namespace Intel.Manageability.Cim
{
    /// <summary>
    /// Marks a property of a typed CIM class as a CIM field: whether it is one of the keys that
    /// address an instance and whether the class requires it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class CimFieldAttribute : Attribute
    {
        public CimFieldAttribute(bool isKey, bool isMandatory)
        {
            IsKey = isKey;
            IsMandatory = isMandatory;
        }

        /// <summary>
        /// True when the field is one of the keys (WS-Management selectors) of the class.
        /// </summary>
        public bool IsKey { get; private set; }

        /// <summary>
        /// True when the class requires the field.
        /// </summary>
        public bool IsMandatory { get; private set; }
    }
}
