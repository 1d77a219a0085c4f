/*
 * Stores, reads, updates and deletes a user's TOTP record through stored procedures, and encrypts
 * the shared secret with AES-GCM under the gcmkey_mfa key before it is written and decrypts it
 * after it is read. Backup code hashes are kept in one column as a comma-joined string and are
 * split back into a list on read. Three methods share one update procedure and send different
 * parameter sets to it. Failures are always logged through _emaUtils, but each method then reacts
 * in its own way: it returns an OperationResult, rethrows, returns false, or returns null.
 */
using TaldaVel.MeshAgent;
using MeshWebCore.DataAccess;
using MeshWebCore.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography.X509Certificates;


namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Class to handle CRUD operations on a TotpInfo object and encrypt/decrypt columns
    /// </summary>
    public class TotpRepository : ITotpRepository
    {

        /// <summary>
        /// All three collaborators are injected through the constructor, and every method depends
        /// on them: _dbCoreWrapper runs the procedures, _aesGcmEncryption handles the secret, and
        /// _emaUtils logs failures.
        /// </summary>
        private readonly MeshServersCommon.code.IEmaUtils _emaUtils;
        private readonly MeshServersCommon.code.DB.Wrappers.IDBCoreWrapper _dbCoreWrapper;
        private readonly MeshServersCommon.code.IAesGcmEncryption _aesGcmEncryption;

        private const string UspMfaTotpAdd = "[Security].[USP_MFA_TotpAdd]";
        private const string UspMfaCheckTotpEnrollment = "[Security].[USP_MFA_Check_Totp_Enrollment]";
        /// <summary>
        /// SetUserTotpVerified, UpdateTotpInvalidAttempts and UpdateBackUpCodes all call this
        /// procedure, each with only the parameters it changes.
        /// </summary>
        private const string UspMfaUpdateTotpInfo = "[Security].[USP_MFA_Update_TotpInfo]";
        private const string UspMfaGetTotpInfo = "[Security].[USP_MFA_Get_TotpInfo]";
        private const string UspMfaDeleteTotpInfo = "[Security].[USP_MFA_Delete_TotpInfo]";

        public TotpRepository(MeshServersCommon.code.IEmaUtils emaUtils, MeshServersCommon.code.DB.Wrappers.IDBCoreWrapper dbCoreWrapper, MeshServersCommon.code.IAesGcmEncryption aesGcmEncryption)
        {
            _emaUtils = emaUtils;
            _dbCoreWrapper = dbCoreWrapper;
            _aesGcmEncryption = aesGcmEncryption;
        }
        /// <summary>
        /// Save the totp info of the user to database, encrypt the secret
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="secret"></param>
        /// <param name="mfaTotpAlgorithm"></param>
        public MeshServersCommon.code.OperationResult SaveTotpInfo(Guid userId, string secret, MfaTotpAlgorithm mfaTotpAlgorithm)
        {
            try
            {
                // The plaintext secret never reaches the database; GetTotpInfo must decrypt it
                // with the same key value, gcmkey_mfa.
                var encryptedSecret = _aesGcmEncryption.Encrypt(secret, MeshServersCommon.code.AesGcmKey.Key.gcmkey_mfa, null);
                using DataTable dataTable = _dbCoreWrapper.ExecuteDataTableSql(UspMfaTotpAdd,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@UserId", userId),
                        new SqlParameter("@Secret", encryptedSecret),
                        new SqlParameter("@Algorithm", mfaTotpAlgorithm)
                    }
                    );
                // The procedure's result table is turned into the OperationResult returned to the
                // caller.
                return MeshServersCommon.MeshDatabase.CheckAndProcessDbResult(dataTable);
            }
            catch (Exception ex)
            {
                // Unlike most other methods here, this one does not throw; the logger's
                // OperationResult is returned, so callers must inspect the result to detect
                // failure.
                return _emaUtils.HandleExceptionWithLogger(
                    $"TotpRepository.SaveTotpInfo: Unexpected exception -Message: { ex.Message} StackTrace: { ex.StackTrace}");
            }
        }

        /// <summary>
        /// Check if user is already enrolled and configured for TOTP
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool IsUserEnrolledForTotp(Guid userId)
        {
            try
            {
                using SqlCommand sqlCommand = new SqlCommand(UspMfaCheckTotpEnrollment);
                sqlCommand.Parameters.Add(new SqlParameter("@UserId", userId));
                sqlCommand.CommandType = CommandType.StoredProcedure;
                // Enrollment counts as true when the procedure's scalar count is 1 or more; a
                // count of 0 means false.
                return _dbCoreWrapper.ExecuteScalarCount(sqlCommand) > 0;
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger(
                    $"TotpRepository.IsUserEnrolledForTotp: Unexpected exception -Message: { ex.Message} StackTrace: { ex.StackTrace}");
                // The exception is rethrown after logging, so a database failure is not mistaken
                // for "not enrolled".
                throw;
            }
        }

        /// <summary>
        /// Makes the user verified for MFA with TOTP, setting the verified flag and the backup codes
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="backupCodes"></param>
        public void SetUserTotpVerified(Guid userId, List<string> backupCodes)
        {
            try
            {
                // Codes are joined with commas, for example ["a1","b2"] becomes "a1,b2", so a code
                // must not contain a comma or it splits apart on read. A null list makes
                // string.Join throw, and that exception is logged and rethrown.
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaUpdateTotpInfo,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@UserId", userId.ToString()),
                        new SqlParameter("@CodeHashes", string.Join(",", backupCodes)),
                        new SqlParameter("@IsVerified", true)
                    }
                    );
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger(
                    $"TotpRepository.SetUserTotpVerified: Unexpected exception -Message: { ex.Message} StackTrace: { ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Get the totp info object from database, decrypt the columns
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public TotpInfo GetTotpInfo(Guid userId)
        {
            // The result stays null when no row is found.
            TotpInfo resultTotpInfo = null;
            try
            {
                using DataTable dataTable = _dbCoreWrapper.ExecuteDataTableSql(UspMfaGetTotpInfo,
                    null,
                    new List<SqlParameter>
                    { new SqlParameter( "@UserId", userId) });

                // Only the first row is read; any further rows are ignored.
                if (dataTable.Rows.Count > 0)
                {
                    resultTotpInfo = new TotpInfo();
                    DataRow row = dataTable.Rows[0];
                    resultTotpInfo.UserId = userId;
                    // Decryption uses the same key that SaveTotpInfo used for encryption.
                    string decryptedSecret = _aesGcmEncryption.Decrypt(row.GetFieldValue<string>("Secret"), MeshServersCommon.code.AesGcmKey.Key.gcmkey_mfa, null);
                    resultTotpInfo.Secret = decryptedSecret;
                    // A null column gives a null list. An empty string gives a list holding one
                    // empty entry, because "".Split(',') returns [""].
                    resultTotpInfo.CodeHashes = row.GetFieldValue<string>("CodeHashes")?.Split(',').ToList();
                    resultTotpInfo.IsVerified = row.GetFieldValue<bool>("IsVerified");
                    resultTotpInfo.CreatedOn = row.GetFieldValue<DateTime>("CreatedOn");
                    resultTotpInfo.InvalidAttempts = row.GetFieldValue<int>("InvalidAttempts");
                    // The stored integer is turned into the enum's name text; a value with no
                    // matching member prints as its digits, for example 7 becomes "7".
                    resultTotpInfo.Algorithm = ((MfaTotpAlgorithm)row.GetFieldValue<int>("Algorithm")).ToString();
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so callers receive null or the object as far as it
                // was filled before the failure.
                _emaUtils.HandleExceptionWithLogger(
                    $"TotpRepository.GetTotpInfo: Unexpected exception -Message: { ex.Message} StackTrace: { ex.StackTrace}");
            }
            return resultTotpInfo;
        }

        /// <summary>
        /// Delete the totp info of the user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool DeleteTotpInfo(Guid userId)
        {
            try
            {
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaDeleteTotpInfo,
                    null,
                    new List<SqlParameter>
                    { new SqlParameter("@UserId", userId.ToString())});
                // Returns true whenever the call does not throw, whether or not a row was actually
                // deleted.
                return true;
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger(
                    $"TotpRepository.DeleteTotpInfo: Unexpected exception -Message: { ex.Message} StackTrace: { ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Update the invalid count to the provided value, the range check locally and aways from the database
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="invalidAttemptCount"></param>
        /// <returns></returns>
        public bool UpdateTotpInvalidAttempts(Guid userId, int invalidAttemptCount)
        {
            try
            {
                // Only the attempt count is sent and no bounds check is made here, so the given
                // value is stored as is.
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaUpdateTotpInfo,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@UserId", userId),
                        new SqlParameter("@InValidAttempts", invalidAttemptCount)
                    }
                    );
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger(
                    $"TotpRepository.UpdateTotpInvalidAttempts: Unexpected exception -Message: { ex.Message} StackTrace: { ex.StackTrace}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Update the backup codes of the user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="backupCodes"></param>
        public void UpdateBackUpCodes(Guid userId, List<string> backupCodes)
        {
            try
            {
                // This uses the same comma-joined format as SetUserTotpVerified, so GetTotpInfo
                // can split it back into a list.
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaUpdateTotpInfo,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@UserId", userId),
                        new SqlParameter("@CodeHashes", string.Join(",", backupCodes))
                    }
                    );
            }
             catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger(
                    $"TotpRepository.UpdateTotpInvalidAttempts: Unexpected exception -Message: { ex.Message} StackTrace: { ex.StackTrace}");
                // The error is rethrown after logging, so the caller sees the failure.
                throw;
            }   
        }

      
    }
}
