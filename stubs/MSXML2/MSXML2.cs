// Replacement for MSXML (MSXML2), a Windows COM library that cannot be had here: the members the
// service calls, handed on to System.Xml. As in MSXML, white space between elements is not kept.
using System.Collections;
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMNode
    {
        IXMLDOMNamedNodeMap attributes { get; }
        IXMLDOMNodeList childNodes { get; }
        IXMLDOMNode firstChild { get; }
        string text { get; }
        IXMLDOMNode appendChild(IXMLDOMNode newChild);
        IXMLDOMNodeList selectNodes(string queryString);
    }

    public interface IXMLDOMElement : IXMLDOMNode
    {
        void setAttribute(string name, object value);
    }

    public interface IXMLDOMNamedNodeMap
    {
        int length { get; }
        IXMLDOMNode getNamedItem(string name);
    }

    /// <summary>
    /// nextNode walks the list with a cursor of its own; foreach and get_item do not move it.
    /// </summary>
    public interface IXMLDOMNodeList : IEnumerable
    {
        int length { get; }
        IXMLDOMNode get_item(int index);
        IXMLDOMNode nextNode();
    }

    public interface DOMDocument : IXMLDOMNode
    {
        IXMLDOMNode createProcessingInstruction(string target, string data);
        IXMLDOMElement createElement(string tagName);
        IXMLDOMNodeList getElementsByTagName(string tagName);
    }

    public class DOMDocumentClass : Node, DOMDocument
    {
        public DOMDocumentClass()
            : base(new XmlDocument())
        {
        }

        private XmlDocument Document => (XmlDocument)XmlNode;

        public IXMLDOMNode createProcessingInstruction(string target, string data) =>
            Wrap(Document.CreateProcessingInstruction(target, data));

        public IXMLDOMElement createElement(string tagName) => (IXMLDOMElement)Wrap(Document.CreateElement(tagName));

        public IXMLDOMNodeList getElementsByTagName(string tagName) => new NodeList(Document.GetElementsByTagName(tagName));
    }

    public class Node : IXMLDOMElement
    {
        internal Node(XmlNode node) => XmlNode = node;

        internal XmlNode XmlNode { get; }

        internal static Node Wrap(XmlNode node) => node == null ? null : new Node(node);

        public IXMLDOMNamedNodeMap attributes => XmlNode.Attributes == null ? null : new NamedNodeMap(XmlNode.Attributes);
        public IXMLDOMNodeList childNodes => new NodeList(XmlNode.ChildNodes);
        public IXMLDOMNode firstChild => Wrap(XmlNode.FirstChild);
        public string text => XmlNode.InnerText;

        public IXMLDOMNode appendChild(IXMLDOMNode newChild) => Wrap(XmlNode.AppendChild(((Node)newChild).XmlNode));

        public IXMLDOMNodeList selectNodes(string queryString) => new NodeList(XmlNode.SelectNodes(queryString));

        public void setAttribute(string name, object value) => ((XmlElement)XmlNode).SetAttribute(name, value?.ToString());
    }

    internal class NamedNodeMap : IXMLDOMNamedNodeMap
    {
        private readonly XmlAttributeCollection _attributes;

        public NamedNodeMap(XmlAttributeCollection attributes) => _attributes = attributes;

        public int length => _attributes.Count;

        public IXMLDOMNode getNamedItem(string name) => Node.Wrap(_attributes[name]);
    }

    internal class NodeList : IXMLDOMNodeList
    {
        private readonly XmlNodeList _nodes;
        private int _next;

        public NodeList(XmlNodeList nodes) => _nodes = nodes;

        public int length => _nodes.Count;

        public IXMLDOMNode get_item(int index) => Node.Wrap(_nodes[index]);

        public IXMLDOMNode nextNode() => Node.Wrap(_nodes[_next++]);

        public IEnumerator GetEnumerator()
        {
            foreach (XmlNode node in _nodes)
                yield return Node.Wrap(node);
        }
    }
}
