/*
 * Declares per-user TOTP storage: saving the secret and algorithm, checking enrollment, marking
 * verification together with backup codes, reading and deleting the info, updating the
 * invalid-attempt count and replacing backup codes.
 */
using System;
using System.Collections.Generic;
using MeshServersCommon.code;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface ITotpRepository
    {
        OperationResult SaveTotpInfo(Guid userId, string secret, MfaTotpAlgorithm mfaTotpAlgorithm);

        bool IsUserEnrolledForTotp(Guid userId);

        void SetUserTotpVerified(Guid userId, List<string> backupCodes);
        
        TotpInfo GetTotpInfo(Guid userId);

        bool DeleteTotpInfo(Guid userId);

        bool UpdateTotpInvalidAttempts(Guid userId, int invalidAttemptCount);

        void UpdateBackUpCodes(Guid userId, List<string> backupCodes);
    }
}
