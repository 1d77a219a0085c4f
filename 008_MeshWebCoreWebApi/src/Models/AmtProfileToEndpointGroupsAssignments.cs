/*
 * Endpoint groups an AMT profile can reach, each given by id and name, plus a separate group
 * count.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class AmtProfileToEndpointGroupsAssignments
    {
        /// <summary>
        /// Starts the list empty so a new instance never has a null list; EndpointGroupCount is set
        /// separately and is not derived from the list.
        /// </summary>
        public AmtProfileToEndpointGroupsAssignments()
        {
            AccessibleEndpointGroups = new List<AccessibleEndpointGroup>();
        }

        [Required]
        public int EndpointGroupCount { get; set; }

        [Required]
        public List<AccessibleEndpointGroup> AccessibleEndpointGroups { get; set; }
    }

    public class AccessibleEndpointGroup
    {
        [Required]
        public string EndpointGroupId { get; set; }
        [Required]
        public string Name { get; set; }
    }
}
