/*
 * Reads the AMT boot capabilities and the CIM boot service from one AMT system over its WS-Man
 * client. Each call builds a new typed object and fetches the current instance with Get, so no
 * result is reused between calls.
 */
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;

namespace MeshManageabilityServer.code.WsMan
{
    public class WsManWrapperForBoot : IWsManWrapperForBoot
    {
        private readonly AmtSystem _system;

        public WsManWrapperForBoot(AmtSystem system)
        {
            _system = system;
        }

        public AMT_BootCapabilities GetAmtBootCapabilities()
        {
            AMT_BootCapabilities amtBootCapabilities = new AMT_BootCapabilities(_system.WsMan.Client);
            amtBootCapabilities.Get();
            return amtBootCapabilities;
        }

        public CIM_BootService GetCimBootService()
        {
            CIM_BootService cimBootService = new CIM_BootService(_system.WsMan.Client);
            cimBootService.Get();
            return cimBootService;
        }
    
    }
}
