/*
 * Keeps a whitelist of issued access tokens in the database and decides whether a loaded token is
 * still usable. Saving and updating both go through the add-edit procedure, with different
 * parameter sets. All three lookups call the same get-tokens procedure with one search value
 * filled in and map the first returned row through GetUserTokenFromQueryResult.
 * CheckValidUserToken touches no database and needs a token whose User is filled in, as the
 * lookups provide. Every database method logs an exception and then rethrows it, so callers see
 * each failure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshServersCommon.code.DB.Repositories
{
    public static class AccessTokenRepository
    {
        /// <summary>
        /// Used for both inserts (SaveUserToken, full token) and updates (UpdateUserToken, old hash
        /// plus new hash and expiration), told apart by the parameters sent.
        /// </summary>
        private const string JwtWhitelistAddEdit = "[Security].[USP_JWTWhitelist_AddEdit]";
        private const string JwtWhitelistGetTokens = "[Security].[USP_JWTWhitelist_GetTokens]";
        private const string JwtWhitelistDeleteByHash = "[Security].[USP_JWTWhitelist_DeleteByTokenHash]";
        private const string JwtWhitelistDeleteByUserId = "[Security].[USP_JWTWhitelist_DeleteByUserId]";

        /// <summary>
        /// One shared instance, used only to convert the three date columns when a row is mapped.
        /// </summary>
        private static readonly IDataCastUtils DataCastUtils = new DataCastUtils();

        /// <summary>
        /// Sends all six token fields as parameters and returns true when the call completes; a
        /// failure is never reported as false but is logged and rethrown.
        /// </summary>
        public static bool SaveUserToken(JWToken token)
        {
            try
            {
                // Try to add.
                MeshDatabase.ExecuteNonQuerySql(
                    JwtWhitelistAddEdit,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@access_token_hash", token.accessTokenHash),
                        new SqlParameter("@userId", token.userId),
                        new SqlParameter("@originalTimestamp", token.originalIssuedDate),
                        new SqlParameter("@expirationDate", token.expirationDate),
                        new SqlParameter("@maxExpirationDate", token.maxExpirationDate),
                        new SqlParameter("@cookie", token.cookie)
                    });

                return true;
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"AccessTokenRepository.SaveUserToken: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                // A bare throw keeps the original stack trace for the caller after logging.
                throw;
            }
        }

        /// <summary>
        /// Returns null when no row matches; otherwise the first row becomes a JWToken with its
        /// User filled in.
        /// </summary>
        public static JWToken GetUserTokenByHash(string accessTokenHash)
        {
            try
            {
                // The key parameter is given only a type and no value, and the cookie is empty, so
                // the hash is the only search value supplied here.
                using (var jwtQueryResult = MeshDatabase.ExecuteDataTableSql(
                    JwtWhitelistGetTokens,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@jwtKey", SqlDbType.BigInt),
                        new SqlParameter("@access_token_hash", accessTokenHash),
                        new SqlParameter("@ajaxCookie", string.Empty)
                    }))
                {
                    return GetUserTokenFromQueryResult(jwtQueryResult);
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"AccessTokenRepository.GetUserTokenByHash: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Same procedure as the other lookups; here the key carries the search while the hash and
        /// cookie are empty strings.
        /// </summary>
        public static JWToken GetUserTokenByKey(int jwtKey)
        {
            try
            {
                using (var jwtQueryResult = MeshDatabase.ExecuteDataTableSql(
                    JwtWhitelistGetTokens,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@jwtKey", jwtKey),
                        new SqlParameter("@access_token_hash", string.Empty),
                        new SqlParameter("@ajaxCookie", string.Empty)
                    }))
                {
                    return GetUserTokenFromQueryResult(jwtQueryResult);
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"AccessTokenRepository.GetUserTokenByKey: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// The cookie is the only non-empty search value; the key again gets a type but no value.
        /// </summary>
        public static JWToken GetUserTokenByAjaxCookie(string ajaxCookie)
        {
            try
            {
                using (var jwtQueryResult = MeshDatabase.ExecuteDataTableSql(
                    JwtWhitelistGetTokens,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@jwtKey", SqlDbType.BigInt),
                        new SqlParameter("@access_token_hash", string.Empty),
                        new SqlParameter("@ajaxCookie", ajaxCookie)
                    }))
                {
                    return GetUserTokenFromQueryResult(jwtQueryResult);
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"AccessTokenRepository.GetUserTokenByAjaxCookie: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// The returned table is disposed unread, so true means only that the procedure ran without
        /// throwing, even if no row matched the hash.
        /// </summary>
        public static bool DeleteUserTokenByHash(string accessTokenHash)
        {
            try
            {
                using (MeshDatabase.ExecuteDataTableSql(
                    JwtWhitelistDeleteByHash,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@access_token_hash", accessTokenHash)
                    }))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"AccessTokenRepository.DeleteUserTokenByHash: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Both the user id and the hash are sent; true again means only that the call did not
        /// throw.
        /// </summary>
        public static bool DeleteUserTokenByUserId(Guid userId, string accessTokenHash)
        {
            try
            {
                using (MeshDatabase.ExecuteDataTableSql(
                    JwtWhitelistDeleteByUserId,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@userId", userId),
                        new SqlParameter("@access_token_hash", accessTokenHash)
                    }))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"AccessTokenRepository.DeleteUserTokenByUserId: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the procedure returns at least one row; a null or empty result
        /// gives false, while exceptions are rethrown.
        /// </summary>
        public static bool UpdateUserToken(JWToken accessToken, string oldAccessTokenHash)
        {
            try
            {
                // Try to add.
                using (var dataTable = MeshDatabase.ExecuteDataTableSql(
                    JwtWhitelistAddEdit,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@old_access_token_hash", oldAccessTokenHash),
                        new SqlParameter("@access_token_hash", accessToken.accessTokenHash),
                        new SqlParameter("@expirationDate", accessToken.expirationDate)
                    }))
                {
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"AccessTokenRepository.UpdateUserToken: Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Returns the result of the access token validity check.
        /// </summary>
        /// <param name="jwToken">The access token.</param>
        /// <returns>True, if the token is valid. False, otherwise.</returns>
        public static bool CheckValidUserToken(JWToken jwToken)
        {
            // Check that the access token and its user exist.
            if (jwToken == null)
            {
                return false;
            }

            // Tokens built by GetUserTokenFromQueryResult always carry a User, so this fails
            // mainly for tokens built elsewhere.
            if (jwToken.User == null)
            {
                return false;
            }

            // Check that the user is valid.
            if (!jwToken.User.Valid)
            {
                return false;
            }

            // Read once so both checks compare against the same instant; a limit equal to this
            // instant already counts as expired because of <=.
            var currentDateTime = DateTime.UtcNow;

            // Check that the token has not expired.
            if (jwToken.expirationDate <= currentDateTime)
            {
                return false;
            }

            // Check that the token has not reached its maximum expiration date.
            if (jwToken.maxExpirationDate <= currentDateTime)
            {
                return false;
            }

            // Both limits must lie strictly in the future: a token with expirationDate an hour
            // ahead but maxExpirationDate a minute ago is rejected by the second check.
            return true;
        }

        /// <summary>
        /// Null or empty tables give null, and only the first row is read when several come back.
        /// The direct casts throw if one of those columns holds DBNull or another type, while the
        /// three dates go through DataCastUtils. The userId column fills both the token and its
        /// User.
        /// </summary>
        private static JWToken GetUserTokenFromQueryResult(DataTable queryResult)
        {
            if (queryResult == null || queryResult.Rows.Count <= 0)
            {
                // Token does not exist.
                return null;
            }

            // Token exists, return its info.
            return new JWToken
            {
                accessTokenHash = (string)queryResult.Rows[0]["access_token_hash"],
                userId = (Guid)queryResult.Rows[0]["userId"],
                expirationDate = DataCastUtils.ParseObjectToDateTimeWithUtcKind(queryResult.Rows[0]["expirationDate"]),
                maxExpirationDate = DataCastUtils.ParseObjectToDateTimeWithUtcKind(queryResult.Rows[0]["maxExpirationDate"]),
                originalIssuedDate = DataCastUtils.ParseObjectToDateTimeWithUtcKind(queryResult.Rows[0]["originalIssuedDate"]),
                Jwtkey = (int)queryResult.Rows[0]["jwtKey"],
                User = new User
                {
                    UserId = (Guid)queryResult.Rows[0]["userId"],
                    Name = (string)queryResult.Rows[0]["Name"],
                    Valid = (bool)queryResult.Rows[0]["Valid"]
                }
            };
        }
    }
}
