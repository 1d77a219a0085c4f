// Stand-in for CERTENROLLLib.CAlternativeNames (Windows certificate enrolment COM).
using System.Collections.Generic;

namespace CERTENROLLLib
{
    /// <summary>The alternative names of one extension, in the order added.</summary>
    public class CAlternativeNames
    {
        internal List<CAlternativeName> Names { get; } = new List<CAlternativeName>();

        public void Add(CAlternativeName pVal)
        {
            Names.Add(pVal);
        }
    }
}
