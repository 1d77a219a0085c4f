// Stand-in for Microsoft.Owin.PathString (package Microsoft.Owin).
using System;

namespace Microsoft.Owin
{
    /// <summary>A request path, starting with '/', compared without regard to case.</summary>
    public struct PathString : IEquatable<PathString>
    {
        private readonly string _value;

        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
            {
                throw new ArgumentException("The path must start with '/'.", "value");
            }
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }

        public bool HasValue
        {
            get { return !string.IsNullOrEmpty(_value); }
        }

        public bool Equals(PathString other)
        {
            return string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is PathString && Equals((PathString)obj);
        }

        public override int GetHashCode()
        {
            return _value != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(_value) : 0;
        }

        public override string ToString()
        {
            return _value ?? string.Empty;
        }

        public static bool operator ==(PathString left, PathString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PathString left, PathString right)
        {
            return !left.Equals(right);
        }
    }
}
