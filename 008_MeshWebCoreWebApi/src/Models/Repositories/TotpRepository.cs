/*
 * Persists and reads a user's TOTP enrollment through stored procedures in the Security schema.
 * SaveTotpInfo encrypts the secret with AES-GCM under the MFA key before storing it, and
 * GetTotpInfo decrypts it with the same key. Backup code strings travel as one comma-joined
 * @CodeHashes value and are split on commas when read back. SetUserTotpVerified,
 * UpdateTotpInvalidAttempts and UpdateBackUpCodes call the same update procedure, each sending a
 * different set of parameters. Every method logs failures through IEmaUtils, but the outcome
 * differs: some rethrow, some return false or an OperationResult, and GetTotpInfo swallows the
 * exception.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Wrappers;
using MeshWebCore.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class TotpRepository : ITotpRepository
    {
        /// <summary>
        /// Logs each caught exception. In SaveTotpInfo its return value also becomes the method's
        /// result.
        /// </summary>
        private readonly IEmaUtils _emaUtils;
        private readonly IDBCoreWrapper _dbCoreWrapper;
        /// <summary>
        /// Encrypts the TOTP secret on save and decrypts it on read, both times with
        /// AesGcmKey.Key.gcmkey_mfa.
        /// </summary>
        private readonly IAesGcmEncryption _aesGcmEncryption;
        #region SP
        private const string UspMfaTotpAdd = "[Security].[USP_MFA_TotpAdd]";
        private const string UspMfaCheckTotpEnrollment = "[Security].[USP_MFA_Check_Totp_Enrollment]";
        private const string UspMfaUpdateTotpInfo = "[Security].[USP_MFA_Update_TotpInfo]";
        private const string UspMfaGetTotpInfo = "[Security].[USP_MFA_Get_TotpInfo]";
        private const string UspMfaDeleteTotpInfo = "[Security].[USP_MFA_Delete_TotpInfo]";

        #endregion
        public TotpRepository(IEmaUtils emaUtils, IDBCoreWrapper dbCoreWrapper, IAesGcmEncryption aesGcmEncryption)
        {
            _emaUtils = emaUtils;
            _dbCoreWrapper = dbCoreWrapper;
            _aesGcmEncryption = aesGcmEncryption;
        }

        /// <summary>
        /// Method to save TOTP info.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="secret"></param>
        /// <param name="mfaTotpAlgorithm"></param>
        /// <returns>OperationResult</returns>
        public OperationResult SaveTotpInfo(Guid userId, string secret, MfaTotpAlgorithm mfaTotpAlgorithm)
        {
            OperationResult operationResult;
            try
            {
                // The secret never reaches the database in clear. GetTotpInfo decrypts with the
                // same IAesGcmEncryption under the same MFA key, or every read fails.
                string encryptedSecret = _aesGcmEncryption.Encrypt(secret, AesGcmKey.Key.gcmkey_mfa, null);
                // @Algorithm receives the enum value. GetTotpInfo reads it back as an int and
                // converts it to the enum name.
                var sqlParameterList = new List<SqlParameter>
                        {
                            new SqlParameter("@UserId", userId),
                            new SqlParameter("@Secret",encryptedSecret),
                            new SqlParameter("@Algorithm",mfaTotpAlgorithm)

                        };
                // The returned table goes to MeshDatabase.CheckAndProcessDbResult, which produces
                // the OperationResult. The table is disposed after that call.
                using (var dataTable = _dbCoreWrapper.ExecuteDataTableSql(UspMfaTotpAdd, null, sqlParameterList))
                {
                    operationResult = MeshDatabase.CheckAndProcessDbResult(dataTable);
                }
            }
            catch (Exception ex)
            {
                // Any failure, encryption included, becomes the OperationResult from
                // HandleExceptionWithLogger instead of an exception. Callers must inspect that
                // result to detect an error.
                operationResult = _emaUtils.HandleExceptionWithLogger("TotpRepository.SaveTotpInfo: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }

            return operationResult;
        }
        /// <summary>
        /// Method to check user TOTP is enrolled succesfully.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>is User Enrolled For Totp</returns>
        public bool IsUserEnrolledForTotp(Guid userId)
        {
            bool _isUserEnrolledForTotp;
            try
            {
                using (var _sqlCommand = new SqlCommand(UspMfaCheckTotpEnrollment))
                {
                    _sqlCommand.Parameters.Add(new SqlParameter("@UserId", userId));
                    _sqlCommand.CommandType = CommandType.StoredProcedure;
                    _isUserEnrolledForTotp = _dbCoreWrapper.ExecuteScalarCount(_sqlCommand) > 0; //if count > 0 the user is enrolled to totp.
                }
            }
            catch (Exception ex)
            {
                // Logs and then rethrows with the original stack trace. A database failure
                // therefore reaches the caller as an exception and is never reported as false.
                _emaUtils.HandleExceptionWithLogger("TotpRepository.IsUserEnrolledForTotp: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                throw;
            }
            return _isUserEnrolledForTotp;
        }
        /// <summary>
        /// Method to mark user totp is verified.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="backupCodes"></param>
        public void SetUserTotpVerified(Guid userId, List<string> backupCodes)
        {
            try
            {
                // Codes are joined with commas and GetTotpInfo splits on commas, so a code that
                // contains a comma would come back as two. Example: ["ab12","cd34"] is stored as
                // "ab12,cd34". A null list makes string.Join throw, which is logged and rethrown.
                // @IsVerified is always true, and no method in this class sends false.
                var sqlParameterList = new List<SqlParameter>
                            {
                                new SqlParameter("@UserId",userId.ToString()),
                                new SqlParameter("@CodeHashes",string.Join(",",backupCodes)),
                                new SqlParameter("@IsVerified",true),

                            };
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaUpdateTotpInfo, null, sqlParameterList);
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger("TotpRepository.SetUserTotpVerified: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Method to get totp info.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>TotpInfo</returns>
        public TotpInfo GetTotpInfo(Guid userId)
        {
            TotpInfo _totpInfo = null;
            try
            {
                var sqlParameterList = new List<SqlParameter>
                            {
                                new SqlParameter("@UserId",userId),
                            };
                using (DataTable dataTable = _dbCoreWrapper.ExecuteDataTableSql(UspMfaGetTotpInfo, null, sqlParameterList))
                {
                    // No row means the user has no TOTP record, and _totpInfo stays null.
                    if (dataTable.Rows.Count > 0)
                    {
                        _totpInfo = new TotpInfo();
                        DataRow dataRow = dataTable.Rows[0];
                        _totpInfo.UserId = userId;
                        // Decryption must use the same key as SaveTotpInfo. A failure here goes to
                        // the catch below.
                        var _decryptedValue = _aesGcmEncryption.Decrypt(dataRow.GetFieldValue<string>("Secret"), AesGcmKey.Key.gcmkey_mfa, null);
                        _totpInfo.Secret = _decryptedValue;
                        _totpInfo.CodeHashes = dataRow.GetFieldValue<string>("CodeHashes")?.Split(',')?.ToList();
                        _totpInfo.IsVerified = dataRow.GetFieldValue<bool>("IsVerified");
                        _totpInfo.CreatedOn = dataRow.GetFieldValue<DateTime>("CreatedOn");
                        _totpInfo.InvalidAttempts = dataRow.GetFieldValue<int>("InvalidAttempts");
                        // Algorithm is stored as an int and exposed as the enum name. An int not
                        // defined in MfaTotpAlgorithm prints as its number.
                        _totpInfo.Algorithm = ((MfaTotpAlgorithm)dataRow.GetFieldValue<int>("Algorithm")).ToString();
                    };
                }
            }
            catch (Exception ex)
            {
                // Logged but not rethrown, so no exception from this method ever reaches the
                // caller.
                _emaUtils.HandleExceptionWithLogger("TotpRepository.GetTotpInfo: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }
            return _totpInfo;
        }

        /// <summary>
        /// Delete totp info by user id.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>bool</returns>
        public bool DeleteTotpInfo(Guid userId)
        {
            try
            {
                var sqlParameterList = new List<SqlParameter>
                            {
                                new SqlParameter("@UserId",userId.ToString()),
                            };
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaDeleteTotpInfo, null, sqlParameterList);
                // true only means no exception was thrown. It does not say whether a row existed
                // to delete.
                return true;
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger("TotpRepository.DeleteTotpInfo: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Method to update totp invalid attempts.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="invalidAttemptCount"></param>
        /// <returns></returns>
        public bool UpdateTotpInvalidAttempts(Guid userId, int invalidAttemptCount)
        {
            try
            {
                // @InValidAttempts is set to the count the caller passes. It is not incremented
                // here.
                var sqlParameterList = new List<SqlParameter>
                            {
                                new SqlParameter("@UserId",userId),
                                new SqlParameter("@InValidAttempts",invalidAttemptCount)
                            };
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaUpdateTotpInfo, null, sqlParameterList);
                // As in DeleteTotpInfo, true only means the call did not throw.
                return true;
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger("TotpRepository.UpdateTotpInvalidAttempts: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Method to update backup codes.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="backupCodes"></param>
        public void UpdateBackUpCodes(Guid userId, List<string> backupCodes)
        {
            try
            {
                var sqlParameterList = new List<SqlParameter>
                            {
                                new SqlParameter("@UserId",userId),
                                new SqlParameter("@CodeHashes",string.Join(",",backupCodes)),
                            };
                // Same procedure as SetUserTotpVerified but without @IsVerified, so only the code
                // list is sent.
                _dbCoreWrapper.ExecuteNonQuerySql(UspMfaUpdateTotpInfo, null, sqlParameterList);
            }
            catch (Exception ex)
            {
                _emaUtils.HandleExceptionWithLogger("TotpRepository.UpdateBackUpCodes: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                throw;
            }
        }
    }
}
