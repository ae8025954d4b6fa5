/*
 * Represents one context-menu entry with a key, a display name, an optional icon path, a command,
 * an enabled flag and a separator flag. Entries nest through SubItems. Name shows Label when a
 * non-empty label has been set and otherwise the name given to the constructor. Label can only be
 * written.
 */
using System.Collections.Generic;

using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui;

public class ContextMenuItem : TreeViewItemViewModel
{
    /// <summary>
    /// Starts as an empty list, not null; the setter can replace it with any list, including null.
    /// </summary>
    private List<ContextMenuItem> subItems = new List<ContextMenuItem>();
    private readonly string key;
    private readonly string name;
    private readonly string icon;
    private string label;
    private DelegateCommand command;
    private bool isEnabled;
    private bool isSeparator;

    /// <summary>
    /// A call with exactly four positional arguments binds to this overload, because C# prefers a
    /// candidate with no omitted optional parameters. Icon stays null.
    /// </summary>
    public ContextMenuItem(string key, string name, DelegateCommand command, bool isEnabled)
    {
        this.name = name;
        this.isEnabled = isEnabled;
        this.key = key;
        this.command = command;
        this.label = null;
    }

    public ContextMenuItem(string key, string name, DelegateCommand command = null, bool isEnabled = true, string iconPath = null)
    {
        this.name = name;
        this.isEnabled = isEnabled;
        this.key = key;
        this.command = command;
        this.icon = iconPath;
        this.label = null;
    }

    /// <summary>
    /// Key, name, icon and command stay null and isEnabled stays false.
    /// </summary>
    public ContextMenuItem(bool isSeparator)
    {
        this.IsSeparator = isSeparator;
    }

    public DelegateCommand Command
    {
        get { return this.command; }
        set { this.command = value; }
    }

    /// <summary>
    /// Read-only here, because the icon path is fixed by the constructor.
    /// </summary>
    public override string Icon
    {
        get { return this.icon; }
    }

    public string Key
    {
        get { return this.key; }
    }

    public string Name
    {
        get
        {
            if (string.IsNullOrEmpty(this.label))
            {
                return this.name;
            }
            else
            {
                return this.label;
            }
        }
    }

    public string Label
    {
        set
        {
            this.label = value;
        }
    }

    public bool IsEnabled
    {
        get
        {
            return this.isEnabled;
        }
        set
        {
            this.isEnabled = value;
        }
    }

    public bool IsSeparator
    {
        get { return this.isSeparator; }
        set { this.isSeparator = value; }
    }

    public List<ContextMenuItem> SubItems
    {
        get { return this.subItems; }
        set { this.subItems = value; }
    }
}
