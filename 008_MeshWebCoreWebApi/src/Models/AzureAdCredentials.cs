namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Credentials of an Azure Entra ID user.
    /// </summary>
    public class AzureAdCredentials
    {
        /// <summary>
        /// The username of the user account.
        /// </summary>
        /// <example>user@contoso.onmicrosoft.com</example>
        public string? Username { get; set; }

        /// <summary>
        /// The password of the user account.
        /// </summary>
        /// <example>P@ssw0rd!</example>
        public string? Password { get; set; }
    }
}
