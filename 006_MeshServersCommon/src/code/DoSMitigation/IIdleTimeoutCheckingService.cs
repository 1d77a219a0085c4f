/*
 * Declares a factory method that hands out an IIdleTimeoutChecker for a target connection.
 */
namespace MeshServersCommon.code.DoSMitigation
{
    public interface IIdleTimeoutCheckingService
    {
        IIdleTimeoutChecker GetIdleCheckerForTargetConnection();
    }
}
