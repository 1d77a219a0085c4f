using System.Collections.Generic;

namespace Intel.Manageability.Cim
{
    /// <summary>
    /// The ReferenceParameters of an endpoint reference: the resource URI of the instance and the
    /// selectors that pick it, in the order they were written.
    /// </summary>
    public class ReferenceParameters
    {
        /// <summary>
        /// The resource URI (null when the reference names none).
        /// </summary>
        public string ResourceURI;

        /// <summary>
        /// The selectors (keys) of the instance.
        /// </summary>
        public List<Key> keys;

        public ReferenceParameters(string resourceUri, IEnumerable<Key> selectors)
        {
            ResourceURI = resourceUri;
            keys = new List<Key>(selectors);
        }
    }
}
