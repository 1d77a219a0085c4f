/*
 * Outcome of a user update; UpdatedUser starts as an empty User rather than null.
 */
namespace MeshWebCore.WebApi.Models
{
    public class UpdateUserResult
    {
        public bool Succeeded { get; set; }

        public int Role { get; set; }

        public User UpdatedUser { get; set; } = new User();
    }
}
