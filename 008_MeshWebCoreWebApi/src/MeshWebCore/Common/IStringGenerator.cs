/*
 * Declares generation of a lowercase alphabetic string of a given length.
 */
using System.Web;

namespace MeshWebCore.Common
{
    public interface IStringGenerator
    {
        string GenerateAlphabeticLowerCaseString(uint length);
    }
}
