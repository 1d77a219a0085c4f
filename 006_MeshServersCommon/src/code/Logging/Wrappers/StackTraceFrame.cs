/*
 * Names frame indexes; by declaration order each member's value equals its number, 0, 1 and 2.
 */
namespace MeshServersCommon.code.Logging.Wrappers
{
    public enum StackTraceFrame
    {
        Index0,
        Index1,
        Index2
    }
}
