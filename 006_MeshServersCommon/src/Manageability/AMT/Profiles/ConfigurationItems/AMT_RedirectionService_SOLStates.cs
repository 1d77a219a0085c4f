/*
 * Combined redirection states: 0x8000 plus IDER bit 1 and SOL bit 2, so both on gives 0x8003.
 */
namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public enum AMT_RedirectionService_SOLStates
    {
        Disabled = 0x8000,
        IderOnSolOff = 0x8001,
        IderOffSolOn = 0x8002,
        IderOnSolOn = 0x8003
    }
}
