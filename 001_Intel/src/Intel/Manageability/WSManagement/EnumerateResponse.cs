/*
 * Holds the enumeration context string that Pull and Release requests carry.
 */
namespace Intel.Manageability.WSManagement
{
    public struct EnumerateResponse
    {
        public string EnumerationContext;
    }
}
