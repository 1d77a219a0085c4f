using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Intel.Manageability.Cim;
using Intel.Manageability.WSManagement;

namespace Backend.Tests.Intel
{
    // Records what the typed classes hand to the WS-Management client and answers with a given body.
    internal class FakeWSManClient : IWSManClient
    {
        public Uri ResourceUri;
        public Uri ActionUri;
        public XmlElement Request;
        public List<Key> Selectors;
        public string Response;

        private XmlElement Answer(Uri resourceUri, IEnumerable<Key> selectors)
        {
            ResourceUri = resourceUri;
            Selectors = selectors == null ? new List<Key>() : selectors.ToList();
            if (Response == null) return null;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Response);
            return doc.DocumentElement;
        }

        public XmlElement Invoke(Uri resourceUri, Uri actionUri, XmlElement request, IEnumerable<Key> selectors)
        {
            ActionUri = actionUri;
            Request = request;
            return Answer(resourceUri, selectors);
        }

        public XmlElement Get(Uri resourceUri, IEnumerable<Key> selectors) => Answer(resourceUri, selectors);

        public XmlElement Get(CimReference resource) => Answer(resource.GetResourceUri(), resource.GetKeys());

        public void Put(Uri resourceUri, XmlElement content, IEnumerable<Key> selectors)
        {
            Request = content;
            Answer(resourceUri, selectors);
        }

        public void Delete(Uri resourceUri, IEnumerable<Key> selectors) => Answer(resourceUri, selectors);

        public void Delete(CimReference reference) => Answer(reference.GetResourceUri(), reference.GetKeys());

        public XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors) => new[] { Answer(resourceUri, selectors) };

        public XmlElement[] Enumerate(Uri resourceUri, IEnumerable<Key> selectors, EnumerationOptions options) => Enumerate(resourceUri, selectors);

        public CimReference Create(Uri resourceUri, XmlElement resource) => throw new NotSupportedException();

        public XmlElement Subscribe(Uri resourceUri, SubscribeInfo info) => throw new NotSupportedException();

        public void Unsubscribe(Uri resourceUri, IEnumerable<Key> selectors) => throw new NotSupportedException();

        public ConnectionInfo Connection { get; set; }

        public XmlElement Identify() => throw new NotSupportedException();
    }
}
