// Stand-in for Microsoft.Web.Administration.ConfigurationElementCollectionBase<T> (IIS): the child
// elements of one name under a parent element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public abstract class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement
    {
        private readonly string _elementName;
        private readonly Func<XmlElement, T> _wrap;

        internal ConfigurationElementCollectionBase(XmlElement parent, string elementName, Func<XmlElement, T> wrap)
        {
            Parent = parent;
            _elementName = elementName;
            _wrap = wrap;
        }

        internal XmlElement Parent { get; }

        public int Count { get { return Elements().Count; } }

        public T this[int index] { get { return _wrap(Elements()[index]); } }

        public T CreateElement(string elementTagName)
        {
            return _wrap(Parent.OwnerDocument.CreateElement(elementTagName));
        }

        public T Add(T element)
        {
            Parent.AppendChild(element.Element);
            return element;
        }

        public void Remove(T element)
        {
            foreach (XmlElement child in Elements())
            {
                if (child == element.Element) { Parent.RemoveChild(child); return; }
            }
        }

        public void RemoveAt(int index)
        {
            Parent.RemoveChild(Elements()[index]);
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (XmlElement child in Elements()) yield return _wrap(child);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Finds the element whose attribute has the given value, or null.</summary>
        protected T Find(string attributeName, string value)
        {
            foreach (XmlElement child in Elements())
            {
                if (child.GetAttribute(attributeName) == value) return _wrap(child);
            }
            return null;
        }

        private List<XmlElement> Elements()
        {
            var list = new List<XmlElement>();
            foreach (XmlNode node in Parent.ChildNodes)
            {
                if (node is XmlElement && node.Name == _elementName) list.Add((XmlElement)node);
            }
            return list;
        }
    }
}
