/*
 * Holds one token record as public fields with no behavior of its own: a numeric key, a hash of
 * the access token, the owning user id and cookie, three timestamps, and two forms of the user.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.code.AccessRight.Manager;
using Newtonsoft.Json.Linq;

namespace MeshServersCommon.code.DB
{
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
        public MeshServersCommon.UserRoleSystem.Models.User User;
    }
}
