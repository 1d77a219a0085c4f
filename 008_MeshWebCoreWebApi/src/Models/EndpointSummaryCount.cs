namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// A count of endpoints and of provisioned endpoints.
    /// </summary>
    public class EndpointSummaryCount
    {
       /// <summary>
       /// The number of endpoints.
       /// </summary>
       public int EndpointsCount { get; set; }
       /// <summary>
       /// The number of provisioned endpoints.
       /// </summary>
       public int ProvisionedEndpointsCount { get; set; }
    }
}
