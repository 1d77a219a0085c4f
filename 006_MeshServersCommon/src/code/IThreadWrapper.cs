/*
 * Abstraction over sleeping for a number of milliseconds.
 */
namespace MeshServersCommon.code
{
    public interface IThreadWrapper
    {
        void Sleep(int millisecondsTimeout);
    }
}
