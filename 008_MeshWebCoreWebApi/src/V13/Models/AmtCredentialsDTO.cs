/*
 * Plain user name and password pair with no validation attributes.
 */
namespace MeshWebCore.WebApi.V13.Models
{
    public class AmtCredentialsDTO
    {
        public string userName { get; set; }
        public string password { get; set; }        
    }
}
