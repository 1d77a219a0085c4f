using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;
using MeshDatabase;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.UserManagement.Manager;
using MeshServersCommon.UserRoleSystem.Interfaces;
using Newtonsoft.Json.Linq;
using MeshServersCommon.code.DB.Archive;

namespace MeshServersCommon.code.DB
{
    /// <summary>
    /// Data holder for a JWT session record, linking the token hash and cookie to the user and its
    /// issue and expiry times.
    /// </summary>
    public class JWToken
    {
        public int Jwtkey;
        public string accessTokenHash;
        public Guid userId;
        public string cookie;
        public DateTime originalIssuedDate;
        public DateTime expirationDate;
        public DateTime maxExpirationDate;
        public UserAspAndInternalInfo ASPNetUser;
        public UserRoleSystem.Models.User User;
    }
}
