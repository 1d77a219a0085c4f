using System;

namespace Intel.Manageability.Cim.Untyped
{
    /// <summary>
    /// The input or output parameters of a method, in the namespace of the class that holds the
    /// method. The element that carries them is named after the method when it is invoked.
    /// </summary>
    [Serializable]
    public class CimParams : CimData
    {
        public CimParams(string ns) : base(null, ns)
        {
        }

        /// <summary>
        /// The parameters as the element that an invocation of the method sends.
        /// </summary>
        public string Serialize(string methodElementName)
        {
            return Serialize(methodElementName, XmlNamespace);
        }

        /// <summary>
        /// Sets the namespace when the parameters were built without one.
        /// </summary>
        internal void SetNamespace(string ns)
        {
            XmlNamespace = ns;
        }
    }
}
