/*
 * KVM redirection access point state with explicit values 2 for enabled and 3 for disabled.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum CIM_KVMRedirectionSAPStates
    {
        Enabled = 2,
        Disabled = 3
    }
}
