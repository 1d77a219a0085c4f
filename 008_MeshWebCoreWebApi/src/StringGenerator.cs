/*
 * Builds random lowercase strings by mapping each byte from an injected random source onto the
 * letters a to z.
 */
using MeshServersCommon.code.CryptoEma;
using System.Text;
using MeshWebCore.Common;

namespace MeshWebCore.WebApi
{
    public class StringGenerator : IStringGenerator
    {
        private readonly IRandomGenerator _randomGenerator;

        public StringGenerator(IRandomGenerator randomGenerator)
        {
            _randomGenerator = randomGenerator;
        }

        public StringGenerator()
        {
            _randomGenerator = new RandomGenerator();
        }

        /// <summary>
        /// Generates a random string from [a-z]
        /// </summary>
        public string GenerateAlphabeticLowerCaseString(uint length)
        {
            // One character is produced per returned byte; a length of zero gives an empty string.
            byte[] bytes = _randomGenerator.GetBytes(length);

            StringBuilder stringBuilder = new StringBuilder();

            foreach (byte nextByte in bytes)
            {
                // Each byte modulo 26 gives an offset from 'a', e.g. byte 27 gives 1, which is
                // 'b', and byte 255 gives 21, which is 'v'.
                stringBuilder.Append((char)((nextByte % 26) + 'a'));
            }

            return stringBuilder.ToString();
        }
    }
}
