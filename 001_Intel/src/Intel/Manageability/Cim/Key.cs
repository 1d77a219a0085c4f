namespace Intel.Manageability.Cim
{
    /// <summary>
    /// One WS-Management selector: a key name with either an XML value or an endpoint reference.
    /// </summary>
    public class Key
    {
        /// <summary>
        /// The key name (the Name attribute of the selector).
        /// </summary>
        public string Name;

        /// <summary>
        /// The selector content as XML (plain text values are held escaped).
        /// </summary>
        public string Value;

        /// <summary>
        /// The endpoint reference held by the selector, when the key is a reference.
        /// </summary>
        public CimReference cimReference;

        public Key(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public Key(string name, CimReference reference)
        {
            Name = name;
            cimReference = reference;
        }
    }
}
