using System.Collections.Generic;
using MeshWebCore.WebApi.Helpers;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class BackupCodeTests
    {
        [Fact]
        public void CodesAreDigitsAndOnlyTheirOwnHashMatches()
        {
            List<string> codes = Utilities.GenerateRandomNumericString(6, 6);
            List<string> hashes = Utilities.GenerateHashStrings(codes);

            Assert.Equal(6, codes.Count);
            Assert.All(codes, code => Assert.Matches("^[0-9]{6}$", code));
            Assert.DoesNotContain(codes[2], hashes);
            Assert.Equal(hashes[2], Utilities.GetMatchingHash(hashes, codes[2]));
        }

        [Fact]
        public void WrongEmptyOrMissingCodeMatchesNothing()
        {
            List<string> hashes = Utilities.GenerateHashStrings(new List<string> { "123456" });

            Assert.Null(Utilities.GetMatchingHash(hashes, "654321"));
            Assert.Null(Utilities.GetMatchingHash(hashes, ""));
            Assert.Null(Utilities.GetMatchingHash(null, "123456"));
        }
    }
}
