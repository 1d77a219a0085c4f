using System;
using System.Security.Cryptography;

namespace MeshInterface.code.RandomString
{
    /// <summary>
    /// 64 random bytes give 88 base64 characters, enough for the 64-character cap. If alphanumeric
    /// mode strips too many characters, the loop draws again.
    /// </summary>
    public class RandomStringGenerator
    {
        private const int MinStringSize = 01;
        private const int MaxStringSize = 64;

        private const int RandomBytesNumber = 64;

        public string GenerateRandomString(int stringSize, bool usesAlphaNumeric = false)
        {
            if(stringSize < MinStringSize || stringSize > MaxStringSize)
            {
                throw new ArgumentOutOfRangeException("stringSize", stringSize, "String size should be a integer valuer between 1 and 64");
            }

            byte[] data = new byte[RandomBytesNumber];
            string randomString;

            do
            {
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(data);
                }

                randomString = Convert.ToBase64String(data);

                if (usesAlphaNumeric)
                {
                    // Without this mode the result can contain '+' and '/'.
                    randomString = randomString.Replace("+", "").Replace("=", "").Replace("/", "");
                }

                // very unlikely, but we need to check for the possibility that there may not be enough random data
                // to reach the number of characters we ask for 
            } while (randomString.Length < stringSize); 

            return randomString.Substring(0, stringSize);
        }
    }
}
