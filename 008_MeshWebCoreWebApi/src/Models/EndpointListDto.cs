/*
 * Sorts per-endpoint outcomes into buckets. Accepted items are typed T and the rest are plain
 * strings, and every list starts empty so callers can add without null checks.
 */
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models
{
    public class EndpointListDto<T> where T: class
    {
        public List<T> Accepted { get; set; } = new List<T>();
        public List<string> Forbidden { get; set; } = new List<string>();
        public List<string> NotFound { get; set; } = new List<string>();
        public List<string> BadRequest { get; set; } = new List<string>();
        public List<string> InternalServerError { get; set; } = new List<string>();
    }
}
