namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// A network interface that the agent of an endpoint reports. Addresses that are not set are
    /// null.
    /// </summary>
    public class NetworkInterface
    {
        public string IPv4Address { get; set; }

        public string IPv6Address { get; set; }

        public string Subnet { get; set; }

        public string Gateway { get; set; }

        public string DnsSuffix { get; set; }

        public string Mac { get; set; }

        public string GatewayMac { get; set; }

        public string Description { get; set; }
    }
}
