/*
 * Based on uint so that All can hold 0xFFFFFFFF, which a signed int cannot represent.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum OptInRequired : uint
    {
        None = 0x00000000,
        KVM = 0x00000001,
        All = 0xFFFFFFFF
    }
}
