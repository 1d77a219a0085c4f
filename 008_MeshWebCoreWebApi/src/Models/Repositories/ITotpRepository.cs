/*
 * Declares per-user TOTP storage keyed by user Guid. It covers saving the secret and algorithm,
 * checking enrollment, marking the user verified with backup codes, reading, deleting, and
 * updating invalid-attempt counts and backup codes.
 */
using System;
using System.Collections.Generic;
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.Models.Repositories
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
