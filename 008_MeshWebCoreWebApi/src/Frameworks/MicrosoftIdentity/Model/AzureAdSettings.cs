namespace MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model
{
    /// <summary>
    /// The Entra ID (Azure AD) application that users sign in through, as the web server settings
    /// hold it, and the public host of this server that the sign-in returns to.
    /// </summary>
    public class AzureAdSettings
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecretValue { get; set; }
        public bool EnableNonInteractiveAuth { get; set; }
        public string Host { get; set; }
    }
}
