// Stand-in for CERTENROLLLib.CX509Extensions (Windows certificate enrolment COM).
using System.Collections.Generic;

namespace CERTENROLLLib
{
    /// <summary>The extensions a request asks for, in the order added.</summary>
    public class CX509Extensions
    {
        internal List<CX509Extension> Items { get; } = new List<CX509Extension>();

        public void Add(CX509Extension pVal)
        {
            Items.Add(pVal);
        }
    }
}
