/*
 * Group response that also reports when and by whom the group was last modified.
 */
using System;

namespace MeshWebCore.WebApi.V13.Models
{
    public class ADGroupUpdateResponse : ADGroupResponse
    {
        public DateTime ModifiedOn { get; set; }

        public Guid ModifiedBy { get; set; }
    }
}
