/*
 * Address source: DHCP is 0 and the enum default, StaticFromHost is 1.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum IPAddressSource
    {
        DHCP = 0x0000,
        StaticFromHost = 0x0001
    }
}
