/*
 * Defines paging and search options for list queries. These are the field to search, with its
 * lowercase string form, plus page size, offset and an optional enabled filter.
 */
namespace MeshWebCore.WebApi.Helpers
{
    public enum PaginationSearchType
    {
        [StringValue("none")]
        None,
        [StringValue("name")]
        Name,
        [StringValue("description")]
        Desc,
        [StringValue("role")]
        Role
    }

    public struct PaginationParameters
    {
        public int pageSize;
        public int offset;
        public bool? enabled;
        public PaginationSearchType searchType;
        public string searchValue;
    }
}
