/*
 * Renders a keyboard-navigable tree as a flat list of visible rows, rebuilt from Items, Children,
 * Key and Expanded whenever parameters are set or expansion changes locally. Expansion and
 * selection are two-way bound: a local change updates the parameter, rebuilds the rows, then
 * raises ExpandedChanged or SelectedChanged. Keyboard focus is tracked by row key rather than by
 * index, so it survives rebuilds. MoveTo marks a focus move as pending, and OnAfterRenderAsync
 * applies it once the new render exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Brateria.Components.Components.EvviviaTree;

public partial class EvviviaTree<TItem> : ComponentBase
{
    /// <summary>
    /// Key of the one row that gets tabindex 0; it is null when the tree has no lines.
    /// </summary>
    private string? _focusedKey;
    /// <summary>
    /// Set by MoveTo so that the DOM focus moves after the next render, when the row element for
    /// the new key exists.
    /// </summary>
    private bool _focusPending;

    [Parameter, EditorRequired]
    public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();

    [Parameter, EditorRequired]
    public Func<TItem, IReadOnlyList<TItem>?> Children { get; set; } = _ => Array.Empty<TItem>();

    [Parameter, EditorRequired]
    public Func<TItem, string> Key { get; set; } = _ => string.Empty;

    [Parameter, EditorRequired]
    public RenderFragment<TItem> ItemTemplate { get; set; } = _ => _ => { };

    [Parameter] public IReadOnlySet<string> Expanded { get; set; } = ImmutableHashSet<string>.Empty;
    [Parameter] public EventCallback<IReadOnlySet<string>> ExpandedChanged { get; set; }

    [Parameter] public string? Selected { get; set; }
    [Parameter] public EventCallback<string?> SelectedChanged { get; set; }

    [Parameter] public EventCallback<TItem> OnActivate { get; set; }

    [Parameter] public string? AriaLabel { get; set; }

    [Parameter] public Func<TItem, string>? ToggleLabel { get; set; }

    [Parameter] public Func<TItem, string>? SearchText { get; set; }

    [Parameter] public bool Rails { get; set; } = true;

    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// A new Guid per component instance keeps row ids distinct between trees on the same page.
    /// </summary>
    private string BaseId { get; } = $"evvivia-tree-{Guid.NewGuid():N}";

    // Rebuilt whenever the items or the expanded set change — never during a
    // render.
    private List<EvviviaTreeLine<TItem>> _lines = new();
    private readonly Dictionary<string, ElementReference> _rowRefs = new();
    private readonly EvviviaTypeAhead _typeAhead = new();

    protected override void OnParametersSet() => Rebuild();

    private void Rebuild()
    {
        _lines = EvviviaTreeFlattener.Flatten(Items, Children, Key, Expanded);

        // Keeps the current focus if its row is still visible. Otherwise, for example after its
        // parent collapsed, focus falls back to the selected row, then to the first row.
        if (_focusedKey == null || _lines.TrueForAll(line => line.Key != _focusedKey))
        {
            // EvviviaTreeLine is a struct, so a failed Find returns a default line whose Key is null,
            // and the ?? moves on. On an empty tree, _focusedKey ends up null.
            _focusedKey = _lines.Find(line => line.Key == Selected).Key
                ?? _lines.FirstOrDefault().Key;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Renders that did not follow a MoveTo leave DOM focus alone, so expanding or selecting
        // does not move it.
        if (!_focusPending) return;

        // Cleared before awaiting, so one move focuses only once.
        _focusPending = false;

        // A key with no stored element reference is skipped silently.
        if (_focusedKey != null && _rowRefs.TryGetValue(_focusedKey, out var element))
        {
            await element.FocusAsync();
        }
    }

    private string CssClass => string.Join(" ", new[] { "evvivia-tree", Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    private string RowId(string key) => $"{BaseId}-{key}";

    private string RowClass(EvviviaTreeLine<TItem> line) => string.Join(" ", new[]
    {
        "evvivia-tree__row",
        line.Key == Selected ? "evvivia-tree__row--selected" : null
    }.Where(c => c != null));

    /// <summary>
    /// Only the focused row is reachable with Tab; the other rows get -1 and are reached with the
    /// arrow keys.
    /// </summary>
    private int TabIndex(EvviviaTreeLine<TItem> line) => line.Key == _focusedKey ? 0 : -1;

    private string ToggleLabelFor(TItem item) => ToggleLabel?.Invoke(item) ?? "Uitvouwen";

    /// <summary>
    /// Type-ahead matches against the row key when no SearchText is given.
    /// </summary>
    private string SearchTextFor(TItem item) => SearchText?.Invoke(item) ?? Key(item);

    private int IndexOf(string? key) => key == null ? -1 : _lines.FindIndex(line => line.Key == key);

    private async Task SelectAsync(EvviviaTreeLine<TItem> line)
    {
        _focusedKey = line.Key;

        // Choosing the row that is already selected moves focus only and raises no
        // SelectedChanged.
        if (Selected == line.Key) return;

        Selected = line.Key;
        await SelectedChanged.InvokeAsync(line.Key);
    }

    private Task SetExpandedAsync(string key, bool expanded)
    {
        // A new immutable set is built rather than mutating Expanded; adding a key that is already
        // present leaves the contents unchanged.
        var next = expanded
            ? Expanded.Append(key).ToImmutableHashSet()
            : Expanded.Where(k => k != key).ToImmutableHashSet();

        Expanded = next;
        // Rebuilding before the callback shows the new rows even when the parent does not bind
        // ExpandedChanged.
        Rebuild();

        return ExpandedChanged.InvokeAsync(next);
    }

    private Task ToggleAsync(EvviviaTreeLine<TItem> line, bool expanded)
    {
        // Focus stays on the row; the toggle only releases its own pointer focus.
        _focusedKey = line.Key;

        return SetExpandedAsync(line.Key, expanded);
    }

    private async Task ActivateAsync(EvviviaTreeLine<TItem> line)
    {
        await SelectAsync(line);
        await OnActivate.InvokeAsync(line.Item);
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        // The key is resolved to an index on each key press because rebuilds shift rows. With no
        // focused row, as in an empty tree, every key is ignored.
        var index = IndexOf(_focusedKey);
        if (index < 0) return;

        var line = _lines[index];

        switch (args.Key)
        {
            case "ArrowDown":
                MoveTo(index + 1);
                break;

            case "ArrowUp":
                MoveTo(index - 1);
                break;

            case "Home":
                MoveTo(0);
                break;

            case "End":
                MoveTo(_lines.Count - 1);
                break;

            // On a collapsed parent the key expands it. On an expanded row it moves to index + 1,
            // which in depth-first order is the first child. Leaf rows ignore it.
            case "ArrowRight":
                if (line.HasChildren && !line.IsExpanded) await ToggleAsync(line, expanded: true);
                else if (line.IsExpanded) MoveTo(index + 1);
                break;

            case "ArrowLeft":
                if (line.IsExpanded) await ToggleAsync(line, expanded: false);
                else MoveTo(IndexOf(line.ParentKey));
                break;

            case "Enter":
                await ActivateAsync(line);
                break;

            case " ":
                await SelectAsync(line);
                break;

            case "*":
                await ExpandSiblingsAsync(line);
                break;

            default:
                if (EvviviaTypeAhead.IsSearchKey(args.Key)) TypeAhead(args.Key!);
                break;
        }
    }

    private void MoveTo(int index)
    {
        // Out-of-range targets, such as ArrowUp on the first row or a type-ahead with no match,
        // leave focus where it is.
        if (index < 0 || index >= _lines.Count) return;

        _focusedKey = _lines[index].Key;
        _focusPending = true;
    }

    private Task ExpandSiblingsAsync(EvviviaTreeLine<TItem> line)
    {
        // Siblings are the visible rows that share line's ParentKey; rows without children are
        // left out because Flatten ignores expansion on them.
        var siblings = _lines
            .Where(other => other.ParentKey == line.ParentKey && other.HasChildren)
            .Select(other => other.Key);

        var next = Expanded.Union(siblings).ToImmutableHashSet();

        Expanded = next;
        Rebuild();

        return ExpandedChanged.InvokeAsync(next);
    }

    private void TypeAhead(string key)
    {
        var prefix = _typeAhead.Append(key);

        // The search always starts from the top row rather than after the focused row, and takes
        // the first match.
        var index = _lines.FindIndex(line =>
            SearchTextFor(line.Item).StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase));

        MoveTo(index);
    }
}
