// Stand-in for Microsoft.Owin.Security.AuthenticationProperties (package Microsoft.Owin).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Owin.Security
{
    /// <summary>Values kept with a sign-in: where to return, when it was issued and when it expires.</summary>
    public class AuthenticationProperties
    {
        private const string IssuedUtcKey = ".issued";
        private const string ExpiresUtcKey = ".expires";
        private const string RedirectUriKey = ".redirect";
        private const string IsPersistentKey = ".persistent";
        private const string UtcDateTimeFormat = "r";

        public AuthenticationProperties()
            : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public string RedirectUri
        {
            get { string value; return Dictionary.TryGetValue(RedirectUriKey, out value) ? value : null; }
            set { Set(RedirectUriKey, value); }
        }

        public bool IsPersistent
        {
            get { return Dictionary.ContainsKey(IsPersistentKey); }
            set { Set(IsPersistentKey, value ? string.Empty : null); }
        }

        public DateTimeOffset? IssuedUtc
        {
            get { return GetDate(IssuedUtcKey); }
            set { Set(IssuedUtcKey, value.HasValue ? value.Value.ToString(UtcDateTimeFormat, CultureInfo.InvariantCulture) : null); }
        }

        public DateTimeOffset? ExpiresUtc
        {
            get { return GetDate(ExpiresUtcKey); }
            set { Set(ExpiresUtcKey, value.HasValue ? value.Value.ToString(UtcDateTimeFormat, CultureInfo.InvariantCulture) : null); }
        }

        private DateTimeOffset? GetDate(string key)
        {
            string text;
            DateTimeOffset value;
            if (Dictionary.TryGetValue(key, out text)
                && DateTimeOffset.TryParseExact(text, UtcDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
            {
                return value;
            }
            return null;
        }

        private void Set(string key, string value)
        {
            if (value != null)
            {
                Dictionary[key] = value;
            }
            else
            {
                Dictionary.Remove(key);
            }
        }
    }
}
