/*
 * Declares three IDER start modes: on reset, graceful, immediate.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    public enum StartModeValues
    {
        IderSetOnReset,
        IderSetGracefully,
        IderSetImmediately
    }
}
