/*
 * Declares the two setup modes, Auto and Manual.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    public enum SetupType
    {
        Auto,
        Manual
    }
}
