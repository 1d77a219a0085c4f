using System.Web;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The Result for a single result upload - resource (only as everything else is not part of EMA specifications)
    /// </summary>
    public class SingleRequestResult
    {
        /// <summary>
        /// The only member is the URI of the created resource.
        /// </summary>
        public string ResourceUri { get; set; }
    }
}
