using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing services provided by the module responsible for
    /// retrieving entity's Hardware from AMT
    /// </summary>
    public interface IAmtHwInfo
    {
        /// <summary>
        /// Wrapper method to get the CIM_Processor, CIM_BIOSElement, CIM_Memory, CIM_CardonCard and CIM_HardDrive Dataobjects from AMT
        /// </summary>
        /// <param name="userName">string containing User making the request</param>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="wsManClient">the instance of WSManClient</param>
        /// <returns>the hardware information of the target endpoint</returns>
        EndpointAmtHardwareInfo GetEndpointHwInfo(string userName, System.Guid userId, string endpointId, IWSManClient wsManClient);
    }
}
