/*
 * Lists the three Ider start modes: on reset, gracefully, or immediately.
 */
namespace MeshWebCore.WebApi.Models
{
    public enum StartModeValues
    {
        IderSetOnReset,
        IderSetGracefully,
        IderSetImmediately
    }
}
