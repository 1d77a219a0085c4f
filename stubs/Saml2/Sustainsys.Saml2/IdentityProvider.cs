// Stand-in for Sustainsys.Saml2.IdentityProvider (package Sustainsys.Saml2).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.Metadata;
using Sustainsys.Saml2.WebSso;

namespace Sustainsys.Saml2
{
    /// <summary>
    /// An identity provider users are sent to for sign-in. Setting LoadMetadata to true reads its
    /// metadata from MetadataLocation (URL or file) at once, and takes the single sign-on address
    /// for the configured binding from it; a metadata that cannot be read throws.
    /// </summary>
    public class IdentityProvider
    {
        private const string MetadataNamespace = "urn:oasis:names:tc:SAML:2.0:metadata";
        private bool _loadMetadata;

        public IdentityProvider(EntityId entityId, SPOptions spOptions)
        {
            EntityId = entityId;
            SpOptions = spOptions;
            Binding = Saml2BindingType.HttpRedirect;
        }

        public EntityId EntityId { get; private set; }

        public SPOptions SpOptions { get; private set; }

        public bool AllowUnsolicitedAuthnResponse { get; set; }

        public Saml2BindingType Binding { get; set; }

        public string MetadataLocation { get; set; }

        public Uri SingleSignOnServiceUrl { get; set; }

        public bool LoadMetadata
        {
            get { return _loadMetadata; }
            set
            {
                _loadMetadata = value;
                if (value) ReadMetadata();
            }
        }

        private void ReadMetadata()
        {
            if (string.IsNullOrEmpty(MetadataLocation)) throw new InvalidOperationException("LoadMetadata needs a MetadataLocation.");
            var document = new XmlDocument { XmlResolver = null };
            using (Stream stream = OpenMetadata(MetadataLocation))
            {
                document.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
            }
            string binding = Binding == Saml2BindingType.HttpPost
                ? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"
                : "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
            XmlElement service = document.GetElementsByTagName("SingleSignOnService", MetadataNamespace).OfType<XmlElement>()
                .FirstOrDefault(e => e.GetAttribute("Binding") == binding);
            if (service == null) throw new InvalidOperationException("The metadata at " + MetadataLocation + " has no SingleSignOnService for " + binding + ".");
            SingleSignOnServiceUrl = new Uri(service.GetAttribute("Location"));
        }

        private static Stream OpenMetadata(string location)
        {
            Uri uri;
            if (Uri.TryCreate(location, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using (var client = new WebClient())
                {
                    return new MemoryStream(client.DownloadData(uri));
                }
            }
            return File.OpenRead(uri != null && uri.IsFile ? uri.LocalPath : location);
        }
    }
}
