/*
 * Wraps one endpoint id. It must be present, exactly EmaUtils.EndpointIdSize characters long, and
 * accepted by ValidEndpoint.
 */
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
        [Required]
        [StringLength(EmaUtils.EndpointIdSize, MinimumLength = EmaUtils.EndpointIdSize, ErrorMessage = "The Id must be {1} characters.")]
        [ValidEndpoint(ErrorMessage = "EndpointId {0} is not valid")]
        public string EndpointId { get; set; }
    }
}
