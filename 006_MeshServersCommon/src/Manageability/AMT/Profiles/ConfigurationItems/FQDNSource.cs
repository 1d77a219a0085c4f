/*
 * Five sources for the host name, numbered 0 to 4; SharedWithHostOS is 0 and so the enum default.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum FQDNSource
    {
        SharedWithHostOS = 0x0000,
        OnBoardConnectionSpecificDNS = 0x0001,
        ActiveDirectory = 0x0002,
        DNSLookup = 0x0003,
        PrimaryDNS = 0x0004
    }
}
