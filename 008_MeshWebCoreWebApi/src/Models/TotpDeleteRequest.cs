/*
 * Carries the user id and one-time code needed to delete a TOTP registration.
 */
using System;

namespace MeshWebCore.WebApi.Models
{
    public class TotpDeleteRequest
    {
        public Guid UserId { get; set; }

        public string Otp { get; set; }
    }
}
