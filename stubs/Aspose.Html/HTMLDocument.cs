// Stand-in for Aspose.Html: HTMLDocument and its DOM (nodes, elements, selectors), handed on to AngleSharp's HTML5
// parser. No script ever runs (AngleSharp runs none), which is what the Sandbox flags ask for.
using AngleSharp.Html.Parser;
using Aspose.Html.Dom;

namespace Aspose.Html
{
    [Flags]
    public enum Sandbox
    {
        None = 0,
        Navigation = 1,
        AuxiliaryNavigation = 2,
        Origin = 4,
        Forms = 8,
        Plugins = 16,
        Scripts = 32,
        AutomaticFeatures = 64,
        Images = 256
    }

    public class Configuration : IDisposable
    {
        public Sandbox Security { get; set; }

        public void Dispose()
        {
        }
    }

    public class HTMLDocument : Document, IDisposable
    {
        private readonly AngleSharp.Html.Dom.IHtmlDocument _document;

        /// <summary>
        /// baseUri and configuration are not used, so relative URLs stay unresolved and no Sandbox
        /// flag changes the parse. Aspose resolves relative URLs against baseUri.
        /// </summary>
        public HTMLDocument(string content, string baseUri, Configuration configuration)
            : this(new HtmlParser().ParseDocument(content ?? string.Empty))
        {
        }

        public HTMLDocument(Stream content, string baseUri, Configuration configuration)
            : this(new HtmlParser().ParseDocument(content))
        {
        }

        private HTMLDocument(AngleSharp.Html.Dom.IHtmlDocument document) : base(document)
        {
            _document = document;
        }

        public Element DocumentElement => _document.DocumentElement == null ? null : (Element)Wrap(_document.DocumentElement);

        public NodeList QuerySelectorAll(string selector) => new NodeList(_document.QuerySelectorAll(selector).Select(Wrap).ToList());

        public void Dispose() => _document.Dispose();
    }
}

namespace Aspose.Html.Dom
{
    public class Node
    {
        internal Node(AngleSharp.Dom.INode node)
        {
            Native = node;
        }

        internal AngleSharp.Dom.INode Native { get; }

        public Node ParentNode => Native.Parent == null ? null : Wrap(Native.Parent);

        public Node RemoveChild(Node child)
        {
            Native.RemoveChild(child.Native);
            return child;
        }

        /// <summary>
        /// A document node is wrapped as a plain Node, so ParentNode of the root element is not a
        /// Document here, as it is in Aspose.
        /// </summary>
        internal static Node Wrap(AngleSharp.Dom.INode node) => node switch
        {
            AngleSharp.Dom.IElement e => new Element(e),
            _ => new Node(node)
        };

        public override bool Equals(object obj) => obj is Node n && ReferenceEquals(n.Native, Native);

        public override int GetHashCode() => Native.GetHashCode();
    }

    public class Document : Node
    {
        internal Document(AngleSharp.Dom.IDocument document) : base(document)
        {
        }
    }

    public class Element : Node
    {
        private readonly AngleSharp.Dom.IElement _element;

        internal Element(AngleSharp.Dom.IElement element) : base(element)
        {
            _element = element;
        }

        public string OuterHTML => _element.OuterHtml;

        public string GetAttribute(string name) => _element.GetAttribute(name);

        public bool HasAttribute(string name) => _element.HasAttribute(name);

        public void SetAttribute(string name, string value) => _element.SetAttribute(name, value);

        public void RemoveAttribute(string name) => _element.RemoveAttribute(name);
    }

    public class NodeList : IEnumerable<Node>
    {
        private readonly List<Node> _nodes;

        internal NodeList(List<Node> nodes)
        {
            _nodes = nodes;
        }

        public int Length => _nodes.Count;

        public Node this[int index] => _nodes[index];

        public IEnumerator<Node> GetEnumerator() => _nodes.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
