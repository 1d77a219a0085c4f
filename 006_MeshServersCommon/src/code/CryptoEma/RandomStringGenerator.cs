using System.Linq;

namespace MeshServersCommon.code.CryptoEma
{
    /// <summary>
    /// Random strings of the mesh interface's generator, and passwords that Intel AMT accepts: 16
    /// characters with a lower case letter, an upper case letter, a digit and a sign.
    /// </summary>
    public class RandomStringGenerator : MeshInterface.code.RandomString.RandomStringGenerator, IRandomStringGenerator
    {
        private const int AmtPasswordSize = 16;
        /// <summary>
        /// Signs Intel AMT takes in a password; it refuses the colon, the comma and the double quote.
        /// </summary>
        private const string AmtPasswordSigns = "!#$%&()*+-./;<=>?@[]^_{|}~";

        public string GenerateAmtRandomPassword()
        {
            string letters;
            do
            {
                letters = GenerateRandomString(AmtPasswordSize - 1, true);
            } while (!letters.Any(char.IsLower) || !letters.Any(char.IsUpper) || !letters.Any(char.IsDigit));

            // The sign is picked and placed by random bytes as well.
            byte[] pick = MeshInterface.MeshUtils.GetRandomBytes(2);
            char sign = AmtPasswordSigns[pick[0] % AmtPasswordSigns.Length];
            return letters.Insert(pick[1] % AmtPasswordSize, sign.ToString());
        }
    }
}
