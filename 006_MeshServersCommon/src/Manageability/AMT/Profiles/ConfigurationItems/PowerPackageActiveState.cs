/*
 * Power package choice: OnInS0 is 0 and the enum default, AlwaysOnInAc is 1.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum PowerPackageActiveState
    {
        OnInS0 = 0,
        AlwaysOnInAc = 1
    }
}
