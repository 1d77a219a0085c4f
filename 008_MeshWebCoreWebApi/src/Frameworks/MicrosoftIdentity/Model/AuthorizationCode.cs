namespace MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model
{
    /// <summary>
    /// What the identity platform posts back at the end of the authorization code flow. Both are
    /// empty when a client starts the flow.
    /// </summary>
    public class AuthorizationCode
    {
        public string Code { get; set; }
        public string State { get; set; }
    }
}
