/*
 * Collects Windows account names to grant full control or to strip, through chained calls that
 * each return the same instance. It then applies both lists to one file or directory ACL, or
 * checks whether a directory's rules line up with the grant list. Every apply or check call reads
 * the lists as they stand, so the chain must be built first. The lists are never cleared, so one
 * instance can be applied to many paths, and calling an Add or Remove method twice adds the name
 * twice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;

namespace MeshServersCommon.code.FileManagement
{
    public class FileSystemAccessControl : IFileSystemAccessControl
    {
        // Users must be case insensitive ex. Administrators & IUSR

        private const string Everyone = "Everyone";
        private const string Users = "Users";
        private const string Administrator = "Administrators";
        private const string System = "System";
        private const string Iusr = "IUSR";
        private const string IisIusrs = "IIS_IUSRS";
        private const string IisAppPool = @"IIS AppPool\DefaultAppPool";

        /// <summary>
        /// Names whose full-control allow rule is removed; both Set methods read this after the
        /// grants, and DoesDirectoryAclMatch ignores it.
        /// </summary>
        private readonly List<string> _removeUsers = new List<string>();
        /// <summary>
        /// Names granted full control, kept in call order; DoesDirectoryAclMatch compares rules
        /// against this exact order.
        /// </summary>
        private readonly List<string> _addUsers = new List<string>();

        public FileSystemAccessControl RemoveEveryone()
        {
            _removeUsers.Add(Everyone);
            return this;
        }

        public FileSystemAccessControl RemoveUsers()
        {
            _removeUsers.Add(Users);
            return this;
        }

        public FileSystemAccessControl AddAdministrator()
        {
            _addUsers.Add(Administrator);
            return this;
        }

        public FileSystemAccessControl AddSystem()
        {
            _addUsers.Add(System);
            return this;
        }

        public FileSystemAccessControl AddIusr()
        {
            _addUsers.Add(Iusr);
            return this;
        }

        public FileSystemAccessControl AddIisIusrs()
        {
            _addUsers.Add(IisIusrs);
            return this;
        }

        public FileSystemAccessControl AddIisAppPool()
        {
            _addUsers.Add(IisAppPool);
            return this;
        }

        public void SetFileAcl(string path)
        {
            var accessControl = global::System.IO.File.GetAccessControl(path);
            // Protecting the ACL cuts inheritance from the parent, and with false as the second
            // argument it also drops the rules inherited so far, so only explicit rules plus the
            // ones added below remain.
            accessControl.SetAccessRuleProtection(true, false);

            foreach (var user in _addUsers)
            {
                accessControl.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
            }

            // Removal runs after the grants, so a name in both lists ends up without the
            // full-control allow rule.
            foreach (var user in _removeUsers)
            {
                accessControl.RemoveAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
            }

            // Nothing changes on disk until the edited security object is written back here.
            global::System.IO.File.SetAccessControl(path, accessControl);
        }

        public void SetDirectoryAcl(string path)
        {
            var directoryInfo = new global::System.IO.DirectoryInfo(path);

            var accessControl = directoryInfo.GetAccessControl();
            accessControl.SetAccessRuleProtection(true, false);

            foreach (var user in _addUsers)
            {
                // ContainerInherit with ObjectInherit and no propagation limits makes each grant
                // apply to the folder itself and to every subfolder and file below it.
                accessControl.AddAccessRule(new FileSystemAccessRule(user,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
                    PropagationFlags.None, 
                    AccessControlType.Allow));
            }

            foreach (var user in _removeUsers)
            {
                accessControl.RemoveAccessRule(new FileSystemAccessRule(user,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
                    PropagationFlags.None, 
                    AccessControlType.Allow));
            }

            global::System.IO.Directory.SetAccessControl(path, accessControl);
        }

        public bool DoesDirectoryAclMatch(string path)
        {
            var directoryAclInfo = global::System.IO.Directory.GetAccessControl(path);

            var expectedAccessRuleCollection = new AuthorizationRuleCollection();
            foreach (var user in _addUsers)
            {
                expectedAccessRuleCollection.AddRule(new FileSystemAccessRule(user,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            var comparer = new AuthorizationRuleEqualityComparer();
            // Reads explicit and inherited rules with names resolved as NT accounts, then compares
            // them pairwise, in order, with the grant list. The counts must be equal, and each
            // actual identity must contain the expected name, ignoring case; rights, allow or
            // deny, and flags are not compared. For example, rules NT AUTHORITY\SYSTEM then
            // BUILTIN\Administrators match AddSystem().AddAdministrator() but not
            // AddAdministrator().AddSystem().
            var isEqual = directoryAclInfo
                .GetAccessRules(true, true, typeof(global::System.Security.Principal.NTAccount))
                .OfType<AuthorizationRule>()
                .SequenceEqual(expectedAccessRuleCollection.OfType<AuthorizationRule>(), comparer);

            return isEqual;
        }
    }

    public class AuthorizationRuleEqualityComparer : IEqualityComparer<AuthorizationRule>
    {
        public bool Equals(AuthorizationRule currentRule, AuthorizationRule expectedRule)
        {
            // Matching by substring lets a bare name like Administrators equal a qualified one
            // like BUILTIN\Administrators; a null rule on either side gives false.
            return expectedRule != null && currentRule != null && currentRule.IdentityReference.Value.ToLower().Contains(expectedRule.IdentityReference.Value.ToLower());
        }

        public int GetHashCode(AuthorizationRule rule)
        {
            return rule.IdentityReference.GetHashCode();
        }
    }
}
