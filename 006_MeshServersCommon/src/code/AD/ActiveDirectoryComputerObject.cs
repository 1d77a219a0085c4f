/*
 * Carries an Active Directory computer account's names, distinguished name, GUID and password as
 * plain settable properties, with no validation.
 */
using System;

namespace MeshServersCommon.code.AD
{
    public class ActiveDirectoryComputerObject
    {
        public string HostName { get; set; }
        public string SamAccountName { get; set; }
        public string DnsFqdn { get; set; }
        public string UserPrincipalName { get; set; }
        public string DistinguishedName { get; set; }
        public Guid Uuid { get; set; }
        public string Password { get; set; }
    }
}
