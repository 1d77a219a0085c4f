// Stand-in for Sustainsys.Saml2.Metadata.EntityId (package Sustainsys.Saml2).
namespace Sustainsys.Saml2.Metadata
{
    /// <summary>The SAML entity id of a service provider or identity provider.</summary>
    public class EntityId
    {
        public EntityId(string id)
        {
            Id = id;
        }

        public string Id { get; set; }
    }
}
