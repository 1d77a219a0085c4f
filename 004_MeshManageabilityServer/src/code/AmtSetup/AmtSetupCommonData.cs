using ManageabilityStack;

namespace MeshManageabilityServer.code.AmtSetup
{
    /// <summary>
    /// This class contains all the common end point/amt setup data that's used accross this project.
    /// </summary>
    public class AmtSetupCommonData
    {
        public ICentralManageabilityServer CentralManageabilityServer { get; set; }
        public int Slot { get; set; }
        public string EndpointString { get; set; }
        public string ComputerName { get; set; }
        public AmtSystem MyAmtSystem { get; set; }
        /// <summary>
        /// EndpointId starts as an empty array and TenantId as Guid.Empty, so neither holds a
        /// default null before a caller assigns it.
        /// </summary>
        public byte[] EndpointId { get; set; } = System.Array.Empty<byte>();
        public System.Guid TenantId { get; set; } = System.Guid.Empty;
    }
}
