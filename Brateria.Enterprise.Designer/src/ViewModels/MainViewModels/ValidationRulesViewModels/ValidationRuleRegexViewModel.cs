/*
 * Presents a regex validation rule's pattern list to the designer as an editable collection of
 * pattern view models and keeps the rule's own Settings.Patterns list in step with it. Patterns is
 * built from the settings on first read and only then subscribed to, so later adds and removes
 * made through the UI or the context menu are mirrored into the settings by the change handler.
 * ComposeContextMenu builds entries keyed by command strings, and RunContext dispatches those keys
 * to add, copy, remove or dictionary assignment. Any key other than the three fixed commands is
 * read as a dictionary Guid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;

public class ValidationRuleRegexViewModel : ValidationRuleBaseViewModel
{
    public ValidationRuleRegexViewModel(ValidationRuleBase valRule) : base(valRule)
    {
    }

    /// <summary>
    /// Typed view of the base Item; the pattern list below reads and writes its Patterns.
    /// </summary>
    public ValidationRuleRegex Settings => Item as ValidationRuleRegex;

    /// <summary>
    /// Mirrors each change to Patterns into Settings.Patterns; only the first entry of NewItems or
    /// OldItems is handled, so each change is treated as a single item.
    /// </summary>
    private void patterns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                var patterns = Settings.Patterns;
                // The view model's position in Patterns becomes the insert position in the
                // settings list; appending to a three-item list gives index 3.
                var index = Patterns.IndexOf((ValidationRulePatternViewModel)e.NewItems[0]);// Get index where item was inserted
                // Removing first means a Pattern already in the settings list is moved rather than
                // listed twice; if it is absent, Remove just returns false.
                patterns.Remove(((ValidationRulePatternViewModel)e.NewItems[0]).Pattern);
                patterns.Insert(index, ((ValidationRulePatternViewModel) e.NewItems[0]).Pattern);
                break;
            case NotifyCollectionChangedAction.Remove:
                var settingsPatterns = Settings.Patterns;
                settingsPatterns.Remove(((ValidationRulePatternViewModel) e.OldItems[0]).Pattern);
                break;
            // A Reset, for example from Clear, leaves Settings.Patterns as it is.
            case NotifyCollectionChangedAction.Reset:
                break;
            default:
                // Move and Replace reach this branch and throw.
                throw new Exception("Unhandled validation rule patterns observablecollection action: " + e.Action.ToString());
        }
    }

    /// <summary>
    /// Created lazily by the Patterns getter; stays null until first read.
    /// </summary>
    private RadObservableCollection<ValidationRulePatternViewModel> _patterns;
    public RadObservableCollection<ValidationRulePatternViewModel> Patterns
    {
        get
        {
            if (_patterns == null)
            {
                _patterns = new RadObservableCollection<ValidationRulePatternViewModel>();
                Settings.Patterns.ForEach(p => _patterns.Add(new ValidationRulePatternViewModel(p)));
                // Subscribing only after the initial fill keeps those adds from being re-inserted
                // into the settings list they were read from.
                _patterns.CollectionChanged += patterns_CollectionChanged;
            }
            return _patterns;
        }
    }

    private ValidationRulePatternViewModel _selectedPattern;
    /// <summary>
    /// Target of copy, remove and add-dictionary; raises PropertyChanged only on an actual change.
    /// </summary>
    public ValidationRulePatternViewModel SelectedPattern
    {
        get => _selectedPattern;
        set
        {
            if (_selectedPattern != value)
            {
                _selectedPattern = value;
                OnPropertyChanged("SelectedPattern");
            }
        }
    }

    /// <summary>
    /// Needs a selected pattern; the menu entry that leads here is enabled only when one is set.
    /// Stores the Guid on the pattern and appends the marker to its search text.
    /// </summary>
    private void AddDictionary(Guid dictId)
    {
        SelectedPattern.Pattern.DictionaryId = dictId;
        SelectedPattern.SearchPattern += "§§";
    }

    private void AddPattern()
    {
        var newPattern = new Pattern(true);
        // Adding through Patterns fires the Add handler, which inserts the new Pattern at the end
        // of Settings.Patterns.
        Patterns.Add(new ValidationRulePatternViewModel(newPattern));
        MessageHandler.SendMessage("New pattern added");
    }

    private void CopyPattern()
    {
        if (SelectedPattern != null)
        {
            var copyPattern = SelectedPattern.Pattern.Clone();
            // The clone is appended at the end of the list, not next to the original.
            Patterns.Add(new ValidationRulePatternViewModel(copyPattern));
            MessageHandler.SendMessage("Pattern Copied");
        }
    }

    private void RemovePattern()
    {
        if (SelectedPattern != null)
        {
            // The change handler removes the matching Pattern from Settings.Patterns as well.
            Patterns.Remove(SelectedPattern);
            MessageHandler.SendMessage("Pattern Removed");
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Base disposal runs only on the disposing path.
        if (disposing)
        {
            base.Dispose(true);
        }
    }

    /// <summary>
    /// The enabled flags are computed here, so the menu must be composed again after the selection
    /// or the dictionary list changes to reflect them.
    /// </summary>
    public override void ComposeContextMenu()
    {
        // Clearing first keeps repeated calls from stacking duplicate entries.
        ContextMenuItems.Clear();
        ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
        ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
        ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        ContextMenuItems.Add(new ContextMenuItem(true));
        // Enabled only with a selected pattern and at least one dictionary.
        var addDict = new ContextMenuItem("ADDDICTIONARY", Resources.ContextMenu_AddDictionary, RunContextCommand, SelectedPattern != null && Brateria.Enterprise.Activities.Extraction.Settings.DatabasesCollection.Dictionaries.Count > 0, "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png");
        foreach (var dict in Brateria.Enterprise.Activities.Extraction.Settings.DatabasesCollection.Dictionaries)
        {
            // Each sub-item's key is the dictionary Id as a string, which RunContext parses back
            // into a Guid in its default branch.
            addDict.SubItems.Add(new ContextMenuItem(dict.Id.ToString(), dict.Name, RunContextCommand, true));
        }
        ContextMenuItems.Add(addDict);
    }

    protected override void RunContext(string param)
    {
        // Matching is case-insensitive via ToUpper; in the default branch a string that is not a
        // Guid makes the Guid constructor throw a FormatException.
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
            default:
                AddDictionary(new Guid(param));
                break;
        }
    }
}
