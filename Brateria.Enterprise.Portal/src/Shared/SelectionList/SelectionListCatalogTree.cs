/*
 * Renders a searchable tree of selection-list processes and their subprocesses, and reports the
 * chosen leaf through OnSelect. OnParametersSet rebuilds the node tree from the catalog only when
 * the catalog reference changes. RefreshSearch derives FilteredNodes from that tree whenever the
 * search text or the catalog changes. Open state is held in two key sets: _expanded while
 * browsing, where nodes start closed, and _searchCollapsed while searching, where nodes start
 * open. RenderNode walks FilteredNodes recursively, emitting a toggle button for each node with
 * children and a choice button for each leaf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Portal.Services.SelectionList;

namespace Brateria.Enterprise.Portal.Shared.SelectionList;

[Authorize]
public class SelectionListCatalogTree : ComponentBase
{
    /// <summary>
    /// NodeKey is a record, so keys compare by value and still match the filtered copies that
    /// RefreshSearch builds with a with-expression.
    /// </summary>
    private readonly HashSet<NodeKey> _expanded = [];
    private readonly HashSet<NodeKey> _searchCollapsed = [];
    /// <summary>
    /// The prefix is unique per component instance, so the element ids made by NextId do not
    /// collide when several trees are on one page.
    /// </summary>
    private readonly string _id = "slv-catalog-" + Guid.NewGuid().ToString("N");

    [Parameter] public SelectionListCatalog? Catalog { get; set; }
    [Parameter] public string? ClassKey { get; set; }
    [Parameter] public string? SubclassKey { get; set; }
    [Parameter] public bool Visible { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<(string ClassKey, string? SubclassKey)> OnSelect { get; set; }

    private SelectionListCatalog? _catalog;
    private IReadOnlyList<Node> _nodes = [];
    private IReadOnlyList<Node> FilteredNodes { get; set; } = [];
    private string _search = "";
    /// <summary>
    /// Holds Visible from the previous parameter pass so OnParametersSet can detect the change from
    /// hidden to visible.
    /// </summary>
    private bool _wasVisible;

    private bool Searching => !string.IsNullOrWhiteSpace(_search);

    private string Search
    {
        get => _search;
        // Runs on every keystroke in the search box; clearing _searchCollapsed means each new
        // query starts with every matching node open.
        set
        {
            _search = value ?? "";
            _searchCollapsed.Clear();
            RefreshSearch();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "slv-catalog");
        // The tree is hidden rather than removed, so the search text and open state persist while
        // it is not shown.
        builder.AddAttribute(2, "hidden", !Visible);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "search");
        builder.AddAttribute(5, "aria-label", "Zoek in selectielijst");
        builder.AddAttribute(6, "placeholder", "Zoek proces, nummer of trefwoord…");
        builder.AddAttribute(7, "maxlength", "256");
        builder.AddAttribute(8, "disabled", Disabled);
        builder.AddAttribute(9, "value", BindConverter.FormatValue(Search));
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => Search = value, Search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "slv-catalog-results");
        builder.AddAttribute(14, "role", "group");
        builder.AddAttribute(15, "aria-label", "Cataloguskeuzes");
        foreach (Node node in FilteredNodes)
        {
            builder.AddContent(16, RenderNode(node));
        }
        // Shows when a search matches nothing, and also when the catalog is null or has no
        // processes.
        if (FilteredNodes.Count == 0)
        {
            builder.AddMarkupContent(17, "<p class=\"slv-catalog-empty\" role=\"status\">Geen passende processen gevonden.</p>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The comparison is by reference: a new catalog instance with equal content still resets
        // everything, while changes made inside the same instance do not rebuild the nodes.
        bool catalogChanged = !ReferenceEquals(_catalog, Catalog);
        if (catalogChanged)
        {
            _catalog = Catalog;
            _expanded.Clear();
            _searchCollapsed.Clear();
            _search = "";
            _nodes = Catalog is null ? [] : BuildNodes();
            RefreshSearch();
        }

        // Runs when the tree goes from hidden to visible, or when the catalog is swapped while the
        // tree is visible.
        if (Visible && (!_wasVisible || catalogChanged))
        {
            // Goes through the setter, so _searchCollapsed is cleared and FilteredNodes is reset
            // to the full tree.
            Search = "";
            // SingleOrDefault throws if two processes share the ClassKey; a null ClassKey or no
            // match leaves expansion unchanged.
            SelectionListProcess? current = Catalog?.Processes.SingleOrDefault(p => p.ProcessKey == ClassKey);
            if (current is not null)
            {
                // Opens the list root and the process node so the current choice's subprocesses
                // are shown; with a single list there is no root node, so the list key sits in the
                // set unused.
                _expanded.Add(new(current.SelectionListId));
                _expanded.Add(new(current.SelectionListId, current.ProcessKey));
            }
        }

        _wasVisible = Visible;
    }

    private IReadOnlyList<Node> BuildNodes()
    {
        bool multipleLists = SelectionListCatalogPresentation.HasMultipleLists(Catalog);
        int index = 0;
        // The counter is captured by this local function. Children get their ids before their
        // parent because the children array is built first. For example, a process with two
        // subprocesses gets suffixes -0 and -1 for the subprocesses and -2 for itself.
        string NextId() => _id + "-" + index++;
        // Lists are sorted by display title ignoring case, with the ordinal key as tiebreaker so
        // equal titles still sort in a stable order.
        IOrderedEnumerable<IGrouping<string, SelectionListProcess>> lists = Catalog.Processes
            .GroupBy(p => p.SelectionListId, StringComparer.Ordinal)
            .OrderBy(g => SelectionListCatalogPresentation.ListTitle(Catalog, g.First()), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.Key, StringComparer.Ordinal);
        List<Node> roots = [];
        foreach (IGrouping<string, SelectionListProcess> list in lists)
        {
            string listTitle = SelectionListCatalogPresentation.ListTitle(Catalog, list.First());
            List<Node> listNodes = [];
            foreach (SelectionListProcess process in list.OrderBy(p => p.Official.Title, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.ProcessKey, StringComparer.Ordinal))
            {
                // With a single list the list level is left out and processes become roots at
                // depth 0; otherwise they sit one level below a list root.
                int depth = multipleLists ? 1 : 0;
                // A subprocess shows SourceRecordId as its code only when it differs from Name.
                // Its search text joins the name, record id, key and positive signals, and
                // string.Join writes null entries as empty.
                Node[] children = [.. process.Subprocesses.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.SubprocessKey, StringComparer.Ordinal).Select(work => new Node(new(list.Key, process.ProcessKey, work.SubprocessKey), NextId(), work.Name, work.SourceRecordId == work.Name ? null : work.SourceRecordId, string.Join(" ", new[] { work.Name, work.SourceRecordId, work.SubprocessKey }.Concat(work.PositiveSignals.Select(s => s.Value))), SelectionListCatalogPresentation.Retention(process, work), depth + 1, []))];
                // Retention appears only on a process without subprocesses, because it is then a
                // leaf chosen directly; otherwise each subprocess carries its own retention. The
                // code is hidden when it equals the title.
                listNodes.Add(new(new(list.Key, process.ProcessKey), NextId(), process.Official.Title, process.Code == process.Official.Title ? null : process.Code, string.Join(" ", new[] { process.ProcessKey, process.Code, process.Official.Title, process.Official.Description }.Concat(process.Official.Examples).Concat(process.Enrichment.PositiveSignals.Select(s => s.Value))), children.Length == 0 ? SelectionListCatalogPresentation.Retention(process, null) : "", depth, children));
            }
            if (multipleLists)
            {
                // Each group comes from at least one process, so a list root always has children
                // and always renders as a toggle.
                roots.Add(new(new(list.Key), NextId(), listTitle, null, list.Key + " " + listTitle, "", 0, listNodes));
            }
            else
            {
                roots.AddRange(listNodes);
            }
        }
        return roots;
    }

    private void RefreshSearch()
    {
        // An empty or whitespace-only search shows the unfiltered tree.
        if (!Searching) { FilteredNodes = _nodes; return; }
        string query = _search.Trim();
        // With one list there is no list root for the query to match, so a query that hits that
        // list's id or title shows the whole tree instead of nothing.
        if (!SelectionListCatalogPresentation.HasMultipleLists(Catalog))
        {
            SelectionListProcess? only = Catalog.Processes.FirstOrDefault();
            if (only is not null && (only.SelectionListId + " " + SelectionListCatalogPresentation.ListTitle(Catalog, only)).Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                FilteredNodes = _nodes;
                return;
            }
        }

        // A node that matches keeps its whole subtree. Otherwise it is kept as a copy holding only
        // the descendants that match, or it is dropped. For example, a query matching one of a
        // process's three subprocesses yields that process with one child, and its count shows 1.
        Node? Filter(Node node)
        {
            if (node.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase)) return node;
            Node[] children = [.. node.Children.Select(Filter).Where(n => n is not null)!];
            return children.Length == 0 ? null : node with { Children = children };
        }

        FilteredNodes = [.. _nodes.Select(Filter).Where(n => n is not null)!];
    }

    private bool IsOpen(Node node)
    {
        // While searching, nodes are open unless collapsed by the user; while browsing, they are
        // closed unless expanded.
        return Searching ? !_searchCollapsed.Contains(node.Key) : _expanded.Contains(node.Key);
    }

    private void Toggle(Node node)
    {
        if (Disabled) return;
        HashSet<NodeKey> target = Searching ? _searchCollapsed : _expanded;
        // Add returns false when the key is already present, so this flips membership in whichever
        // set is active.
        if (!target.Add(node.Key)) target.Remove(node.Key);
    }

    private Task Select(Node node)
    {
        // Only leaves call this. Every leaf has a Process key, since list roots always have
        // children; Work is null when the process itself is the leaf.
        return Disabled ? Task.CompletedTask : OnSelect.InvokeAsync((node.Key.Process!, node.Key.Work));
    }

    private RenderFragment<Node> RenderNode => node => builder =>
    {
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "slv-catalog-node");
        builder.AddAttribute(20, "data-depth", node.Depth);
        // Keying by the value-equal NodeKey lets the renderer match elements across filtered
        // copies of the same node.
        builder.SetKey(node.Key);
        if (node.Children.Count > 0)
        {
            bool open = IsOpen(node);
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "class", "slv-catalog-row slv-catalog-toggle");
            builder.AddAttribute(24, "style", "--slv-tree-depth:" + node.Depth);
            builder.AddAttribute(25, "disabled", Disabled);
            builder.AddAttribute(26, "aria-expanded", open ? "true" : "false");
            builder.AddAttribute(27, "aria-controls", node.Id);
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(node)));
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "slv-catalog-arrow");
            builder.AddAttribute(31, "aria-hidden", "true");
            builder.AddContent(32, open ? "▾" : "▸");
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(node.Code))
            {
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "slv-catalog-code");
                builder.AddContent(35, node.Code);
                builder.CloseElement();
            }
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "slv-catalog-name");
            builder.AddContent(38, node.Name);
            builder.CloseElement();
            builder.OpenElement(39, "small");
            // The count of children in the current node, which during a search is the filtered
            // count.
            builder.AddContent(40, node.Children.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n            ");
            // The group container is always emitted so the target of aria-controls exists;
            // children are rendered only when the node is open.
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "id", node.Id);
            builder.AddAttribute(44, "role", "group");
            builder.AddAttribute(45, "aria-label", node.Name);
            builder.AddAttribute(46, "hidden", !open);
            if (open)
            {
                foreach (Node child in node.Children)
                {
                    builder.AddContent(47, RenderNode(child));
                }
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "slv-catalog-row slv-catalog-choice");
            builder.AddAttribute(51, "style", "--slv-tree-depth:" + node.Depth);
            builder.AddAttribute(52, "disabled", Disabled);
            // A null SubclassKey and a null Work are both treated as empty, so a process-level
            // choice marks its process leaf as pressed.
            builder.AddAttribute(53, "aria-pressed", ClassKey == node.Key.Process && (SubclassKey ?? "") == (node.Key.Work ?? "") ? "true" : "false");
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(node)));
            if (!string.IsNullOrWhiteSpace(node.Code))
            {
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "slv-catalog-code");
                builder.AddContent(57, node.Code);
                builder.CloseElement();
            }
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "slv-catalog-name");
            builder.AddContent(60, node.Name);
            builder.CloseElement();
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "slv-retention");
            builder.AddContent(63, node.Retention);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// A list root uses only List, a process node adds Process, and a subprocess node adds Work.
    /// </summary>
    private sealed record NodeKey(string List, string? Process = null, string? Work = null);

    /// <summary>
    /// A null Code renders no code span, and Retention is empty for nodes that are not leaves.
    /// </summary>
    private sealed record Node(NodeKey Key, string Id, string Name, string? Code, string SearchText, string Retention, int Depth, IReadOnlyList<Node> Children);
}
