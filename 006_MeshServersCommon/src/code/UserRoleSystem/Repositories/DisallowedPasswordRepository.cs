/*
 * Checks a password against the database by running a stored procedure with the password as
 * @Password through the injected IDBCoreWrapper.
 */
using System;
using System.Collections.Generic;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using System.Data.SqlClient;


namespace MeshServersCommon.code.UserRoleSystem.Repositories
{
   public class DisallowedPasswordRepository : IDisallowedPasswordRepository
    {
        private readonly IDBCoreWrapper _dbCoreWrapper;
        private readonly IEmaUtils _emaUtils = new EmaUtils();
        private const string GetDisallowedPasswordSp = "[Security].[DisallowedPassword_PasswordExists]";
        public DisallowedPasswordRepository(IDBCoreWrapper dbCoreWrapper)
        {
            _dbCoreWrapper = dbCoreWrapper;
        }

        public OperationResult GetDisallowedPassword(string password)
        {
            
            var result = new OperationResult();
            try {
                var request = new List<SqlParameter>
                {
                    new SqlParameter { ParameterName = "@Password", Value = password }
                    };
                using (var ema_data = _dbCoreWrapper.ExecuteDataTableSql(GetDisallowedPasswordSp,null,request))
                {   
                    // Success is true only when the procedure returned at least one row; a null
                    // table and an empty one both give false.
                    result.Success = ema_data != null && ema_data.Rows.Count > 0;
                   
                }
            }
            catch (Exception e) {
                // Any exception replaces the result with the one HandleExceptionWithLogger builds
                // from the exception's message and stack trace.
                result = _emaUtils.HandleExceptionWithLogger("DisallowedPasswordRepository.GetDisallowedPassword: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
            return result;
        }
    }
}
