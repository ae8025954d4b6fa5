/*
 * Shows a locator's exclude patterns as an observable collection of pattern view models and keeps
 * the locator's own ExcludePatterns list in step with it. Patterns is built lazily from the model
 * list on first read; after that, adds and removes on the collection are copied back into
 * Locator.ExcludePatterns by Patterns_CollectionChanged. ComposeContextMenu builds menu items
 * whose string ids come back through RunContext. Add, copy and remove change Patterns, and a
 * dictionary id attaches that dictionary to SelectedPattern. SelectedItemValue is a view of the
 * selected pattern's SearchPattern, so the two properties raise change notifications for each
 * other.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class LocatorExcludePatternsViewModel : ObservableObjectWithContext
{
    private RadObservableCollection<LocatorPatternViewModel> _patterns;

    private LocatorPatternViewModel _selectedPattern;

    public LocatorExcludePatternsViewModel(BaseLocator locator)
    {
        Locator = locator;
    }

    public BaseLocator Locator { get; set; }

    /// <summary>
    /// Copies collection edits into the model list, reading only the first entry of NewItems or
    /// OldItems.
    /// </summary>
    private void Patterns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                {
                    List<IExtractionPattern> arg = Locator.ExcludePatterns;
                    // The new view model's position in Patterns becomes its position in
                    // ExcludePatterns. The pattern is removed first so it is not listed twice.
                    // With three patterns, an appended fourth has index 3; Remove finds nothing
                    // and Insert(3) appends it.
                    int index = Patterns.IndexOf((LocatorPatternViewModel)e.NewItems[0]);
                    arg.Remove(((LocatorPatternViewModel)e.NewItems[0]).Pattern);
                    arg.Insert(index, ((LocatorPatternViewModel)e.NewItems[0]).Pattern);
                    break;
                }
            case NotifyCollectionChangedAction.Remove:
                {
                    List<IExtractionPattern> arg = Locator.ExcludePatterns;
                    arg.Remove(((LocatorPatternViewModel)e.OldItems[0]).Pattern);
                    break;
                }
            // A reset changes nothing in the model list; Move and Replace fall to the default
            // branch and throw.
            case NotifyCollectionChangedAction.Reset:
                break;
            default:
                throw new Exception("Unhandled accounts observablecollection action: " + e.Action);
        }
    }

    public RadObservableCollection<LocatorPatternViewModel> Patterns
    {
        get
        {
            // The handler is attached only after the initial fill. Otherwise each Add would write
            // to ExcludePatterns while List.ForEach is still walking it, and ForEach throws
            // InvalidOperationException when its list changes.
            if (_patterns == null)
            {
                _patterns = [];
                Locator.ExcludePatterns.ForEach(delegate (IExtractionPattern p)
                {
                    _patterns.Add(new LocatorPatternViewModel(p));
                });
                _patterns.CollectionChanged += Patterns_CollectionChanged;
            }

            return _patterns;
        }
    }

    public LocatorPatternViewModel SelectedPattern
    {
        get
        {
            return _selectedPattern;
        }
        set
        {
            // Compares by reference; both names are raised because SelectedItemValue is derived
            // from the selection.
            if (_selectedPattern != value)
            {
                _selectedPattern = value;
                OnPropertyChanged("SelectedPattern");
                OnPropertyChanged("SelectedItemValue");
            }
        }
    }

    public string SelectedItemValue
    {
        get
        {
            // Gives an empty string rather than null when nothing is selected.
            if (_selectedPattern != null)
            {
                return _selectedPattern.SearchPattern;
            }

            return "";
        }
        set
        {
            // Ignored when nothing is selected or the text is unchanged.
            if (_selectedPattern != null && !_selectedPattern.SearchPattern.Equals(value))
            {
                _selectedPattern.SearchPattern = value;
                OnPropertyChanged("SelectedItemValue");
                OnPropertyChanged("SelectedPattern");
            }
        }
    }

    /// <summary>
    /// Expects SelectedPattern to be set; the dictionary submenu is only built when a pattern is
    /// selected. If the search text has no § marker, AddValueToField("§§") is tried first; when it
    /// returns null, the whole search text becomes "§§".
    /// </summary>
    private void AddDictionary(Guid dictId)
    {
        SelectedPattern.Pattern.DictionaryId = dictId;
        if (!SelectedPattern.SearchPattern.Contains("§"))
        {
            string text = AddValueToField("§§");
            if (text == null)
            {
                SelectedItemValue = "§§";
            }
        }

        OnPropertyChanged("SelectedItemValue");
        OnPropertyChanged("SelectedPattern");
    }

    /// <summary>
    /// Clears the dictionary and strips every § from the search text, so "ab§§" becomes "ab". It
    /// goes through SelectedItemValue so the view is notified.
    /// </summary>
    private void RemoveDictionaryPattern()
    {
        SelectedPattern.Pattern.Dictionary = null;
        SelectedItemValue = SelectedItemValue.Replace("§", "");
        OnPropertyChanged("SelectedItemValue");
        OnPropertyChanged("SelectedPattern");
    }

    /// <summary>
    /// The pattern reaches ExcludePatterns through the CollectionChanged handler, not directly.
    /// </summary>
    private void AddPattern()
    {
        Pattern pattern = new Pattern(true);
        Patterns.Add(new LocatorPatternViewModel(pattern));
        MessageHandler.SendMessage("New Pattern added");
    }

    private void CopyPattern()
    {
        if (SelectedPattern != null)
        {
            // The clone is appended at the end and mirrored into the model list like any added
            // pattern.
            Pattern pattern = Common.ObjectCopier.Clone(SelectedPattern.Pattern);
            Patterns.Add(new LocatorPatternViewModel(pattern));
            MessageHandler.SendMessage("Pattern Copied");
        }
    }

    private void RemovePattern()
    {
        if (SelectedPattern != null)
        {
            Patterns.Remove(SelectedPattern);
            MessageHandler.SendMessage("Pattern Removed");
        }
    }

    /// <summary>
    /// The menu is rebuilt from scratch on each call, so enabled states follow the current
    /// selection. When a pattern without a dictionary is selected, ADDDICTIONARY is shown with one
    /// subitem per dictionary, each identified by the dictionary's Guid string. Otherwise
    /// REMOVEDICTIONARY is shown, disabled when nothing is selected.
    /// </summary>
    public override void ComposeContextMenu()
    {
        base.ContextMenuItems.Clear();
        base.ContextMenuItems.Add(new ContextMenuItem("ADD", Properties.Resources.ContextMenu_Add, base.RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
        base.ContextMenuItems.Add(new ContextMenuItem("COPY", Properties.Resources.ContextMenu_Copy, base.RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
        base.ContextMenuItems.Add(new ContextMenuItem("REMOVE", Properties.Resources.ContextMenu_Remove, base.RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        base.ContextMenuItems.Add(new ContextMenuItem(isSeparator: true));
        if (SelectedPattern != null && SelectedPattern.Pattern.Dictionary == null)
        {
            ContextMenuItem contextMenuItem = new ContextMenuItem("ADDDICTIONARY", Properties.Resources.ContextMenu_AddDictionary, base.RunContextCommand, SelectedPattern != null && DatabasesCollection.Dictionaries.Count > 0, "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png");
            foreach (Brateria.Enterprise.Common.Structures.BaseDataset dictionary in DatabasesCollection.Dictionaries)
            {
                contextMenuItem.SubItems.Add(new ContextMenuItem(dictionary.Id.ToString(), dictionary.Name, base.RunContextCommand, isEnabled: true));
            }

            base.ContextMenuItems.Add(contextMenuItem);
        }
        else
        {
            base.ContextMenuItems.Add(new ContextMenuItem("REMOVEDICTIONARY", Properties.Resources.ContextMenu_RemoveDictionary, base.RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png"));
        }
    }

    /// <summary>
    /// Ids are compared in upper case. Any id not listed is taken as a dictionary Guid from the
    /// submenu, and new Guid throws FormatException for text that is not one.
    /// </summary>
    protected override void RunContext(string param)
    {
        switch (param.ToUpper())
        {
            case "ADD":
                AddPattern();
                break;
            case "COPY":
                CopyPattern();
                break;
            case "REMOVE":
                RemovePattern();
                break;
            case "REMOVEDICTIONARY":
                RemoveDictionaryPattern();
                break;
            default:
                AddDictionary(new Guid(param));
                break;
        }
    }
}
