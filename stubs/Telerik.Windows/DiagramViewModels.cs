// Stand-in for Telerik UI for WPF: the view models of a diagram's graph source (nodes, links and the source that
// holds them), which RadDiagram turns into shapes and connections.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;

namespace Telerik.Windows.Controls.Diagrams.Extensions.ViewModels
{
    public class NodeViewModelBase : ViewModelBase
    {
        private Point position;
        private object content;

        public virtual Point Position
        {
            get => this.position;
            set
            {
                this.position = value;
                this.OnPropertyChanged(nameof(this.Position));
            }
        }

        public object Content
        {
            get => this.content;
            set
            {
                this.content = value;
                this.OnPropertyChanged(nameof(this.Content));
            }
        }
    }

    public class LinkViewModelBase<TNode> : ViewModelBase, ILink<TNode>, IGraphLink
        where TNode : class
    {
        private TNode source;
        private TNode target;

        public LinkViewModelBase()
        {
        }

        public LinkViewModelBase(TNode source, TNode target)
        {
            this.source = source;
            this.target = target;
        }

        public TNode Source
        {
            get => this.source;
            set
            {
                this.source = value;
                this.OnPropertyChanged(nameof(this.Source));
            }
        }

        public TNode Target
        {
            get => this.target;
            set
            {
                this.target = value;
                this.OnPropertyChanged(nameof(this.Target));
            }
        }

        public CapType SourceCapType { get; set; }

        public CapType TargetCapType { get; set; } = CapType.Arrow1Filled;

        object ILink.Source => this.source;

        object ILink.Target => this.target;

        void IGraphLink.Connect(object source, object target)
        {
            this.Source = (TNode)source;
            this.Target = (TNode)target;
        }

        void IGraphLink.Detach(object node)
        {
            if (this.source == node)
            {
                this.Source = null;
            }

            if (this.target == node)
            {
                this.Target = null;
            }
        }
    }

    /// <summary>Nodes and links that a RadDiagram shows; nodes can be serialized and made again from a toolbox item.</summary>
    public class SerializableGraphSourceBase<TNode, TLink> : IDiagramGraphSource, ISerializableGraphSource
        where TNode : NodeViewModelBase, new()
        where TLink : ILink<TNode>, new()
    {
        public ObservableCollection<TNode> Items { get; } = new ObservableCollection<TNode>();

        public ObservableCollection<TLink> Links { get; } = new ObservableCollection<TLink>();

        public string NodeUniqueIdKey => "NodeUniqueIdKey";

        /// <summary>
        /// DeserializeNode fills this cache, but nothing in this stub reads it. Telerik's graph
        /// source also serializes links, and looks up each link's ends here by their ids.
        /// </summary>
        protected Dictionary<string, TNode> CachedNodes { get; } = new Dictionary<string, TNode>();

        public void AddNode(TNode node) => this.Items.Add(node);

        public void AddLink(TLink link) => this.Links.Add(link);

        public bool RemoveItem(TNode node) => this.Items.Remove(node);

        public bool RemoveLink(TLink link) => this.Links.Remove(link);

        public void Clear()
        {
            this.Links.Clear();
            this.Items.Clear();
        }

        public virtual object CreateNode(IShape shape) => new TNode();

        public virtual object CreateLink(object link) => new TLink();

        public virtual string GetNodeUniqueId(TNode node) => node?.GetHashCode().ToString() ?? string.Empty;

        public virtual void SerializeNode(TNode node, SerializationInfo info)
        {
            info[this.NodeUniqueIdKey] = this.GetNodeUniqueId(node);
        }

        public virtual TNode DeserializeNode(IShape shape, SerializationInfo info)
        {
            var node = (TNode)this.CreateNode(shape);
            if (info[this.NodeUniqueIdKey] is string id)
            {
                this.CachedNodes[id] = node;
            }

            return node;
        }

        IEnumerable IDiagramGraphSource.Nodes => this.Items;

        IEnumerable IDiagramGraphSource.Links => this.Links;

        event NotifyCollectionChangedEventHandler IDiagramGraphSource.NodesChanged
        {
            add => this.Items.CollectionChanged += value;
            remove => this.Items.CollectionChanged -= value;
        }

        event NotifyCollectionChangedEventHandler IDiagramGraphSource.LinksChanged
        {
            add => this.Links.CollectionChanged += value;
            remove => this.Links.CollectionChanged -= value;
        }

        object IDiagramGraphSource.CreateLink(object source, object target)
        {
            var link = this.CreateLink(null);
            ((IGraphLink)link)?.Connect(source, target);
            return link;
        }

        void IDiagramGraphSource.AddLink(object link) => this.AddLink((TLink)link);

        void IDiagramGraphSource.RemoveLink(object link) => this.RemoveLink((TLink)link);

        void IDiagramGraphSource.RemoveItem(object node) => this.RemoveItem((TNode)node);

        void IDiagramGraphSource.Detach(object link, object node) => (link as IGraphLink)?.Detach(node);

        object ISerializableGraphSource.DeserializeNode(IShape shape, SerializationInfo info) => this.DeserializeNode(shape, info);

        void ISerializableGraphSource.AddNode(object node) => this.AddNode((TNode)node);
    }

    internal interface IGraphLink : ILink
    {
        CapType TargetCapType { get; }

        void Connect(object source, object target);

        void Detach(object node);
    }
}

namespace Telerik.Windows.Controls.Diagrams
{
    // What RadDiagram asks of a graph source.
    internal interface IDiagramGraphSource
    {
        IEnumerable Nodes { get; }

        IEnumerable Links { get; }

        event NotifyCollectionChangedEventHandler NodesChanged;

        event NotifyCollectionChangedEventHandler LinksChanged;

        object CreateLink(object source, object target);

        void AddLink(object link);

        void RemoveLink(object link);

        void RemoveItem(object node);

        void Detach(object link, object node);

        void Clear();
    }

    internal interface ISerializableGraphSource
    {
        object DeserializeNode(IShape shape, SerializationInfo info);

        void AddNode(object node);
    }
}
