namespace Intel.Manageability.WSManagement
{
    /// <summary>
    /// Options of an Enumerate request: what each item holds and an optional filter (an object
    /// that serialises to the filter element).
    /// </summary>
    public class EnumerationOptions
    {
        public enum EnumerationMode
        {
            ENUMERATION_BY_OBJECT,
            ENUMERATION_REFERENCE,
            ENUMERATION_OBJ_AND_REFERENCE
        }

        public EnumerationMode EnumMode { get; set; }

        public object Filter { get; set; }
    }
}
