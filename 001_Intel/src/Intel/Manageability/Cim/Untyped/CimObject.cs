using System;

namespace Intel.Manageability.Cim.Untyped
{
    /// <summary>
    /// An instance of any CIM class, known by its class name and namespace only.
    /// </summary>
    [Serializable]
    public class CimObject : CimData
    {
        public CimObject(string className, string ns) : base(className, ns)
        {
        }
    }
}
