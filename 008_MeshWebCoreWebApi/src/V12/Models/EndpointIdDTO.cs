namespace MeshWebCore.WebApi.V12.Models
{
    using MeshServersCommon.code;
    using MeshWebCore.WebApi.Filters;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Endpoint identifier data transfer object
    /// </summary>
    public class EndpointIdDTO
    {
        /// <summary>
        /// The id must be exactly IdSize characters and also pass ValidEndpoint; failing either
        /// rejects it.
        /// </summary>
        [Required]
        [StringLength(MeshConstants.IdSize, MinimumLength = MeshConstants.IdSize, ErrorMessage = "The Id must be " + MeshConstants.IdSize + " characters.")]
        [ValidEndpoint(ErrorMessage = "EndpointId {0} is not valid")]
        public string EndpointId { get; set; }
    }
}
