using System;

namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// The text of an enum member, as the API reads and writes it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class StringValueAttribute : Attribute
    {
        public string Value { get; private set; }

        public StringValueAttribute(string value)
        {
            Value = value;
        }
    }
}
