/*
 * Wraps a FieldLink for data binding. Every property reads and writes straight through to the
 * wrapped Link, so edits land on that shared FieldLink object. Label, Name and Value raise
 * PropertyChanged; Type and MaxLength do not. Link must be non-null before any property is read.
 */
using System;

using Brateria.Enterprise.Common.Structures;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Common.UI.Gui;

public class FieldLinkViewModel : ViewModelBase
{
    public FieldLinkViewModel(FieldLink fl)
    {
        this.Link = fl;
    }

    public FieldLink Link { get; set; }

    public FieldLink.Types Type
    {
        get
        {
            return this.Link.Type;
        }
        set
        {
            this.Link.Type = value;
        }
    }

    /// <summary>
    /// Falls back to Name when the link's label is null or empty. Setting Label to "" therefore
    /// makes the getter show Name again.
    /// </summary>
    public string Label
    {
        get
        {
            if (!string.IsNullOrEmpty(this.Link.Label))
            {
                return this.Link.Label;
            }
            else
            {
                return this.Link.Name;
            }
        }
        set
        {
            this.Link.Label = value;
            this.OnPropertyChanged(nameof(this.Label));
        }
    }

    public string Name
    {
        get
        {
            return this.Link.Name;
        }
        set
        {
            this.Link.Name = value;
            // NameGet mirrors Name, so it is notified too, and bound grid cells refresh.
            this.OnPropertyChanged(nameof(this.Name));
            this.OnPropertyChanged(nameof(this.NameGet));
        }
    }

    public string Value
    {
        get
        {
            return this.Link.Value;
        }
        set
        {
            this.Link.Value = value;
            this.OnPropertyChanged(nameof(this.Value));
            this.OnPropertyChanged(nameof(this.ValueGet));
        }
    }

    // these must be present so that the grid bindings are working form MainListBoxItems.MainInformationScreen
    public string NameGet
    {
        get
        {
            return this.Link.Name;
        }
        // A binding's write is dropped; the name changes only through Name.
        set
        {
        }
    }

    public string ValueGet
    {
        get
        {
            return this.Link.Value;
        }
        // A binding's write is dropped; the value changes only through Value.
        set
        {
        }
    }

    public Int32 MaxLength
    {
        get
        {
            return this.Link.MaxLength;
        }
        set
        {
            this.Link.MaxLength = value;
        }
    }
}
