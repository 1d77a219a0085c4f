// Stand-in for Sustainsys.Saml2.WebSso.Saml2BindingType (package Sustainsys.Saml2).
namespace Sustainsys.Saml2.WebSso
{
    /// <summary>How SAML messages travel to the identity provider.</summary>
    public enum Saml2BindingType
    {
        HttpRedirect = 1,
        HttpPost = 2
    }
}
