namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Auto is 0, so default(SetupType) is Auto.
    /// </summary>
    public enum SetupType
    {
        Auto,
        Manual,

        // The setup that an endpoint group's auto-provisioning made.
        EndpointGroup = Auto
    }
}
