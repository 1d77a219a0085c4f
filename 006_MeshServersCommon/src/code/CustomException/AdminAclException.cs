using System;

namespace MeshServersCommon.code.CustomException
{
    /// <summary>
    /// Thrown when the admin ACL of an Intel AMT computer cannot be read or changed.
    /// </summary>
    [Serializable]
    public class AdminAclException : Exception
    {
        public AdminAclException(string message)
            : base(message)
        {
        }
    }
}
