// Stand-in for Microsoft.AspNet.Identity.IRole<TKey> (package Microsoft.AspNet.Identity.Core).
namespace Microsoft.AspNet.Identity
{
    /// <summary>A role as the role manager sees it.</summary>
    public interface IRole<out TKey>
    {
        TKey Id { get; }

        string Name { get; set; }
    }
}
