/*
 * Returns the backup codes produced by a successful TOTP verification.
 */
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models
{
    public class TotpVerificationResponse
    {
        public List<string> BackupCodes { get; set; }
    }
}
