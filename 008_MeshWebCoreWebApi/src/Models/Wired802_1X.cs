using System.ComponentModel.DataAnnotations.Schema;

namespace MeshWebCore.WebApi.Models
{
    public class Wired802_1X
    {
        /// <summary>
        /// Nullable, and unlike the Wi-Fi lookup key it gets no positive-value check.
        /// </summary>
        public int? _802_1Setup_DBLookupKey { get; set; }
    }    
}
