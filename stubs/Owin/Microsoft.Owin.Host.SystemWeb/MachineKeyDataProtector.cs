// Stand-in for Microsoft.Owin.Host.SystemWeb.DataProtection.MachineKeyDataProtector (package Microsoft.Owin.Host.SystemWeb).
using System.Web.Security;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>Protects data with System.Web's machine key (encrypted and signed), bound to the given purposes.</summary>
    internal class MachineKeyDataProtector : IDataProtector
    {
        private readonly string[] _purposes;

        public MachineKeyDataProtector(params string[] purposes)
        {
            _purposes = purposes;
        }

        public byte[] Protect(byte[] userData)
        {
            return MachineKey.Protect(userData, _purposes);
        }

        /// <summary>Throws CryptographicException when the data was changed or protected for other purposes.</summary>
        public byte[] Unprotect(byte[] protectedData)
        {
            return MachineKey.Unprotect(protectedData, _purposes);
        }
    }
}
