/*
 * Holds a user's TOTP registration. The secret, user, issuer, algorithm, digit count, period and
 * URI are serialized. JsonIgnore keeps the code hashes, creation time, verification flag,
 * invalid-attempt count and user id out of JSON output.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models
{
    public class TotpInfo
    {
        public string Secret { get; set; }
        public string User { get; set; }
        public string Issuer { get; set; }
        public string Algorithm { get; set; }
        public int Digits { get; set; }
        public int Period { get; set; }
        public string Uri { get; set; }

        [JsonIgnore]
        public List<string> CodeHashes { get; set; }

        [JsonIgnore]
        public DateTime CreatedOn { get; set; }

        [JsonIgnore]
        public bool IsVerified { get; set; }

        [JsonIgnore]
        public int InvalidAttempts { get; set; }

        [JsonIgnore]
        public Guid UserId { get; set; }
    }
}
