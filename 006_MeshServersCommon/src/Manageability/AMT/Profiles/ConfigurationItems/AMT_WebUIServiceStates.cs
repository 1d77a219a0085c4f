/*
 * Two-state web UI setting with explicit values 2 for enabled and 3 for disabled.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum AMT_WebUIServiceStates
    {
        Enabled = 2,
        Disabled = 3
    }
}
