/*
 * Presents a locator's anchors and its database fields as editable, bindable view models for the
 * designer. LocatorAnchorsViewModel keeps an observable list of LocatorAnchorViewModel in step
 * with the locator's own anchor list, and offers add, copy, remove and dictionary actions through
 * a context menu whose command ids come back through RunContext. Each LocatorAnchorViewModel
 * writes edits straight into its LocatorAnchor and shows a dictionary-backed pattern with the
 * dictionary name in place of the stored placeholder. LocatorDatabaseFieldViewModel does the same
 * for a database field, mapping "<None>" picker entries to null or group index 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.Data;

using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.ExtInfoExport;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;

using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorAnchorsViewModel : ObservableObjectWithContext
    {
        /// <summary>
        /// Built lazily by the Anchors getter; every later add or remove on it is mirrored into
        /// Locator.Anchors by Anchors_CollectionChanged.
        /// </summary>
        private RadObservableCollection<LocatorAnchorViewModel> _anchors = null;
        private LocatorAnchorViewModel selectedAnchor;

        public LocatorAnchorsViewModel(BaseLocator locator)
        {
            Locator = locator;
        }

        public BaseLocator Locator { get; set; }

        /// <summary>
        /// Copies changes in the view collection into the model list so both keep the same order.
        /// Only the first item of NewItems or OldItems is handled, so each add or remove is
        /// expected to carry one item. Example: with the model list holding [A, B] and C added at
        /// the end of the view, IndexOf gives 2, Remove(C) finds nothing, and Insert(2, C) gives
        /// [A, B, C]. Reset leaves the model list as it is; any other action, such as Move or
        /// Replace, throws.
        /// </summary>
        void Anchors_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    List<LocatorAnchor> la2 = Locator.Anchors;
                    int insertIndex =
                        Anchors.IndexOf((LocatorAnchorViewModel)e.NewItems[0]);
                    // Removing before inserting keeps an anchor from appearing twice if it is
                    // already in the model list.
                    la2.Remove(((LocatorAnchorViewModel)e.NewItems[0]).Anchor);
                    la2.Insert(insertIndex, ((LocatorAnchorViewModel)e.NewItems[0]).Anchor);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    List<LocatorAnchor> la = Locator.Anchors;
                    la.Remove(((LocatorAnchorViewModel)e.OldItems[0]).Anchor);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new System.Exception("Unhandled accounts observablecollection action: " + e.Action.ToString());
            }
        }
                
        public RadObservableCollection<LocatorAnchorViewModel> Anchors
        {
            get
            {
                // The handler is attached only after the initial fill, so loading the existing
                // anchors does not insert them into Locator.Anchors a second time.
                if (_anchors == null)
                {
                    _anchors = new RadObservableCollection<LocatorAnchorViewModel>();
                    Locator.Anchors.ForEach(p =>
                    {
                        _anchors.Add(new LocatorAnchorViewModel(p));
                    });
                    _anchors.CollectionChanged += Anchors_CollectionChanged;
                }
                return _anchors;
            }
        }

        public LocatorAnchorViewModel SelectedAnchor
        {
            get { return selectedAnchor; }
            set
            {
                if (selectedAnchor != value)
                {
                    selectedAnchor = value;
                    OnPropertyChanged("SelectedAnchor");
                }
            }
        }

        /// <summary>
        /// Binds the pattern text of the selected anchor. The getter gives the display form, with
        /// the dictionary name between the § marks, and gives an empty string when nothing is
        /// selected.
        /// </summary>
        public string SelectedItemValue
        {
            get
            {
                if (selectedAnchor != null)
                {
                    return selectedAnchor.SearchPattern;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                // The comparison is against the display form, so typing the same text shown raises
                // nothing; both notifications are raised so bindings on the selected anchor
                // re-read too.
                if (selectedAnchor != null && !selectedAnchor.SearchPattern.Equals(value))
                {
                    selectedAnchor.SearchPattern = value;
                    OnPropertyChanged("SelectedItemValue");
                    OnPropertyChanged("SelectedAnchor");
                }
            }
        }

        public string AnchorIgnoreChars
        {
            get
            {
                return Locator.AnchorIgnoreChars;
            }
            set
            {
                // A null or empty current value is always overwritten, even when the new value is
                // equal to it.
                if (string.IsNullOrEmpty(Locator.AnchorIgnoreChars) || !Locator.AnchorIgnoreChars.Equals(value))
                {
                    Locator.AnchorIgnoreChars = value;
                    OnPropertyChanged("AnchorIgnoreChars");
                }
            }
        }

        /// <summary>
        /// Links the selected anchor to the dictionary with the given id. When the pattern has no §
        /// yet, the placeholder "§§" is added through AddValueToField; if that returns null, the
        /// whole pattern is replaced by "§§". Expects SelectedAnchor to be set, which the context
        /// menu ensures by offering this action only with a selection.
        /// </summary>
        void AddDictionary(Guid dictId)
        {
           
            SelectedAnchor.Anchor.DictionaryId = dictId;
            if (!SelectedAnchor.SearchPattern.Contains("§"))
            {
                if (AddValueToField("§§") == null)
                {
                    SelectedItemValue = "§§";
                }
            }
            OnPropertyChanged("SelectedItemValue");
            OnPropertyChanged("SelectedAnchor");
        }

        /// <summary>
        /// Unlinks the dictionary and strips the § marks from the pattern. Clearing Dictionary
        /// first matters: SearchPattern then returns the stored "§§" instead of "§Name§", so for a
        /// stored "abc§§" the replace yields "abc" rather than leaving the dictionary name in the
        /// text.
        /// </summary>
        void RemoveDictionaryAnchor()
        {
            SelectedAnchor.Anchor.Dictionary = null;
            SelectedItemValue = SelectedItemValue.Replace("§", "");
            // Reading SearchPattern above, while the placeholder was still stored and no
            // dictionary was set, wrote "Dictionary does not exist" into ErrDescription;
            // validating again replaces that message even when the setter made no change.
            SelectedAnchor.ValidatePattern();
            OnPropertyChanged("SelectedItemValue");
            OnPropertyChanged("SelectedAnchor");
        }

        void AddAnchor()
        {
            LocatorAnchor anchor = new LocatorAnchor();
            Anchors.Add(new LocatorAnchorViewModel(anchor));
            MessageHandler.SendMessage("New anchor added");
        }

        void CopyAnchor()
        {
            if (SelectedAnchor != null)
            {
                // The clone is appended at the end of the list and does not share the selected
                // view model.
                LocatorAnchor anchor = ObjectCopier.Clone<LocatorAnchor>(SelectedAnchor.Anchor);
                Anchors.Add(new LocatorAnchorViewModel(anchor));
                MessageHandler.SendMessage("Anchor Copied");
            }
        }

        void RemoveAnchor()
        {
            if (SelectedAnchor != null)
            {
                Anchors.Remove(SelectedAnchor);
                MessageHandler.SendMessage("Anchor Removed");
            }
        }

        /// <summary>
        /// Rebuilds the menu on each call, so enabled states follow the current selection. Copy and
        /// Remove are enabled only with a selected anchor. An anchor without a dictionary gets an
        /// "add dictionary" entry with one sub-item per dictionary, whose command id is the
        /// dictionary's Guid as text; otherwise the remove-dictionary entry is shown, which stays
        /// disabled when nothing is selected.
        /// </summary>
        public override void ComposeContextMenu()
        {
            ContextMenuItems.Clear();
            ContextMenuItems.Add(
                new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true,
                    "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(
                new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, SelectedAnchor != null,
                    "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            ContextMenuItems.Add(
                new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedAnchor != null,
                    "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            if (SelectedAnchor != null && SelectedAnchor.Anchor.Dictionary == null)
            {
                var dicts = new ContextMenuItem("ADDDICTIONARY", Resources.ContextMenu_AddDictionary, RunContextCommand, SelectedAnchor != null && DatabasesCollection.Dictionaries.Count > 0,
                "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png");
                foreach (var dict in DatabasesCollection.Dictionaries)
                {
                    dicts.SubItems.Add(new ContextMenuItem(dict.Id.ToString(), dict.Name, RunContextCommand, true));
                }
                ContextMenuItems.Add(dicts);
            }
            else
            {
                ContextMenuItems.Add(
                    new ContextMenuItem("REMOVEDICTIONARY", Resources.ContextMenu_RemoveDictionary, RunContextCommand, SelectedAnchor != null,
                        "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png"));
            }
        }

        /// <summary>
        /// The command id is upper-cased before matching. Any id that is not one of the named
        /// commands is parsed as a dictionary Guid, which is the id format the dictionary sub-items
        /// use.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case "ADD":
                    AddAnchor();
                    break;
                case "COPY":
                    CopyAnchor();
                    break;
                case "REMOVE":
                    RemoveAnchor();
                    break;
                case "REMOVEDICTIONARY":
                    RemoveDictionaryAnchor();
                    break;
                default:
                    AddDictionary(new Guid(param));
                    break;
            }
        }
    }

    /// <summary>
    /// Wraps a single LocatorAnchor for editing; each setter writes straight into the anchor, so
    /// the underlying model changes at once with no separate save step.
    /// </summary>
    public class LocatorAnchorViewModel : ViewModelBase
    {
        private string _errDescription = null;
        private ObservableCollection<MultiSelectComboboxItem> _anchorPositionsList = null;

        public LocatorAnchorViewModel(LocatorAnchor anchor)
        {
            Anchor = anchor;
            // Validating here fills ErrDescription before the view first reads it.
            ValidatePattern();
        }


        public LocatorAnchor Anchor { get; set; }

        public bool Enabled
        {
            get
            {
                return Anchor.Enabled;
            }
            set
            {
                Anchor.Enabled = value;
                OnPropertyChanged("Enabled");
            }
        }
        /// <summary>
        /// The stored pattern keeps a dictionary reference as the bare placeholder "§§"; the getter
        /// shows it as "§Name§". When the placeholder is stored but no dictionary is set, the
        /// getter also sets ErrDescription as a side effect and returns the raw text.
        /// </summary>
        public string SearchPattern
        {
            get
            {
                if (Anchor.SearchPattern.Contains("§§"))
                {
                    if (Anchor.Dictionary != null)
                    {
                        return Anchor.SearchPattern.Replace("§§", "§" + Anchor.Dictionary.Name + "§");
                    }
                    else
                    {
                        ErrDescription = "Dictionary does not exist";
                        return Anchor.SearchPattern;
                    }
                }
                else
                {
                    return Anchor.SearchPattern;
                }
            }
            set
            {
                // The check compares against the stored form, so a display value such as "Total
                // §Cities§" set against a stored "Total §§" still counts as a change and is
                // written again.
                if (Anchor.SearchPattern == null || !Anchor.SearchPattern.Equals(value))
                {
                    // Collapses any §…§ span back to the placeholder, so "Total §Cities§" is
                    // stored as "Total §§". The match is limited by Global.RegexTimeout.
                    Anchor.SearchPattern = Regex.Replace(value, "§[^§]+§", "§§", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
                    // With no § left, the pattern no longer refers to a dictionary, so the link is
                    // dropped.
                    if (!Anchor.SearchPattern.Any(p => p == '§'))
                    {
                        Anchor.Dictionary = null;
                    }
                    OnPropertyChanged("SearchPattern");
                    ValidatePattern();
                }

            }
        }


        public string ErrDescription
        {
            get
            {
                return _errDescription;
            }
            set
            {
                // Strips the "Invalid pattern: " prefix so only the specific message is shown;
                // null or empty values are stored as they are.
                if (string.IsNullOrEmpty(value))
                {
                    _errDescription = value;
                }
                else
                {
                    _errDescription = value.Replace("Invalid pattern: ", "");
                }
                OnPropertyChanged("ErrDescription");
            }
        }

        public int Weight
        {
            get
            {
                return Anchor.Weight;
            }
            set
            {
                if (Anchor.Weight != value)
                {
                    Anchor.Weight = value;
                    OnPropertyChanged("Weight");
                }
            }
        }

        public int AnchorDistanceX
        {
            get
            {
                return (int)Anchor.AnchorDistanceX;
            }
            set
            {
                if (Anchor.AnchorDistanceX != value)
                {
                    Anchor.AnchorDistanceX = value;
                    OnPropertyChanged("AnchorDistanceX");
                }
            }
        }

        public int AnchorDistanceY
        {
            get
            {
                return (int)Anchor.AnchorDistanceY;
            }
            set
            {
                if (Anchor.AnchorDistanceY != value)
                {
                    Anchor.AnchorDistanceY = value;
                    OnPropertyChanged("AnchorDistanceY");
                }
            }
        }

        /// <summary>
        /// Built once, with one checkable item per AnchorPositions value; the key is both the shown
        /// text and the name that is parsed back, and an item starts checked when the anchor
        /// already holds that value.
        /// </summary>
        public ObservableCollection<MultiSelectComboboxItem> AnchorPositionsList
        {
            get
            {
                if (_anchorPositionsList == null)
                {
                    _anchorPositionsList = new ObservableCollection<MultiSelectComboboxItem>();
                    foreach (var item in EnumHelper.GetAllValuesAndDescriptions<AnchorPositions>())
                    {
                        _anchorPositionsList.Add(new MultiSelectComboboxItem(item.Key, Anchor.AnchorPositions.Any(p => p.ToString().Equals(item.Key))));
                    }
                    // handle item selection changed
                    foreach (MultiSelectComboboxItem item in this._anchorPositionsList)
                        item.PropertyChanged += OnItemPropertyChanged;
                }
                return _anchorPositionsList;
            }
        }

        /// <summary>
        /// Lists the anchor's positions joined by ", " in the order they are stored.
        /// </summary>
        public string SelectedItemsText
        {
            get
            {
                return string.Join(", ", Anchor.AnchorPositions);
            }
        }

        /// <summary>
        /// Rebuilds Anchor.AnchorPositions from scratch in the order the items appear in the list,
        /// not the order they were ticked. Enum.Parse needs each item's text to be an
        /// AnchorPositions name, which holds because the items were built from the enum's keys.
        /// </summary>
        public void UpdateSelectedText()
        {
            Anchor.AnchorPositions.Clear();
            foreach (MultiSelectComboboxItem item in this.AnchorPositionsList)
            {
                if (item.IsSelected)
                {
                    Anchor.AnchorPositions.Add((AnchorPositions)Enum.Parse(typeof(AnchorPositions), item.Text));
                }
            }
            OnPropertyChanged("SelectedItemsText");
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateSelectedText();
        }

        /// <summary>
        /// Runs the anchor's own validation and shows only the first error found; with no errors
        /// the message is cleared.
        /// </summary>
        protected internal void ValidatePattern()
        {
            var validateResult = Anchor.Validate(null);
            if (validateResult.Count > 0)
            {
                ErrDescription = validateResult[0].ErrString;
            }
            else
            {
                ErrDescription = null;
            }
        }
    }

    /// <summary>
    /// Tree node that holds one class locator result. MatchList starts empty and is filled by code
    /// that uses the node.
    /// </summary>
    public class LocatorClassResultViewModel : TreeViewItemViewModel
    {
        public LocatorClassResultViewModel(IClassLocatorResult result, TreeViewItemViewModel parent) : base(parent, false)
        {
            Result = result;
            MatchList = new Dictionary<string, string>();
        }

        public IClassLocatorResult Result { get; set; }

        public Dictionary<string, string> MatchList { get; private set; }

        public bool HasSubType { get; set; }
    }
    /// <summary>
    /// Tree node that edits one database locator field. Each setter writes straight into
    /// LocatorField. The group members expect the parent node to be a DatabaseLocatorViewModel.
    /// </summary>
    public class LocatorDatabaseFieldViewModel : TreeViewItemViewModel
    {
        public LocatorDatabaseFieldViewModel(IDatabaseLocatorField field, TreeViewItemViewModel parent)
            : base(parent, false)
        {
            LocatorField = field;
            Name = field.Name;
        }
        public IDatabaseLocatorField LocatorField { get; set; }

        public bool IsReplaceValue
        {
            get
            {
                return LocatorField.IsReplaceValue;
            }
            set
            {
                if (LocatorField.IsReplaceValue != value)
                {
                    LocatorField.IsReplaceValue = value;
                    OnPropertyChanged("IsReplaceValue");
                }
            }
        }

        public bool IsSearch
        {
            get
            {
                return LocatorField.IsSearch;
            }
            set
            {
                if (LocatorField.IsSearch != value)
                {
                    LocatorField.IsSearch = value;
                    OnPropertyChanged("IsSearch");
                    // Weight is notified as well, so anything bound to Weight re-reads it when the
                    // search flag changes.
                    OnPropertyChanged("Weight");
                }
            }
        }

        public bool IsSingleLine
        {
            get
            {
                return LocatorField.IsSingleLine;
            }
            set
            {
                if (LocatorField.IsSingleLine != value)
                {
                    LocatorField.IsSingleLine = value;
                    OnPropertyChanged("IsSingleLine");
                }
            }
        }

        public bool IsWholeWord
        {
            get
            {
                return LocatorField.IsWholeWord;
            }
            set
            {
                if (LocatorField.IsWholeWord != value)
                {
                    LocatorField.IsWholeWord = value;
                    OnPropertyChanged("IsWholeWord");
                }
            }
        }

        public double Weight
        {
            get
            {
                return LocatorField.Weight;
            }
            set
            {
                if (LocatorField.Weight != value)
                {
                    LocatorField.Weight = value;
                    OnPropertyChanged("Weight");
                }
            }
        }

        public IFieldFormatter SelectedFieldFormatter
        {
            get
            {
                return LocatorField.Formatter;
            }
            // Choosing the "<None>" entry clears the formatter and returns without raising a
            // change notification.
            set
            {
                if (LocatorField.Formatter != value)
                {
                    if (value.Name.Equals("<None>"))
                    {
                        LocatorField.Formatter = null;
                        return;
                    }
                    LocatorField.Formatter = value;
                    OnPropertyChanged("SelectedFieldFormatter");
                }
            }
            
        }

        public List<FieldFormatterBase> FieldFormattersList
        {
            get
            {
                var lst = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
                lst.Insert(0, new FieldFormatterSimple() { Name = "<None>" });
                return lst.ToList();
            }
        }

        public IValidationRule SelectedValidationRule
        {
            get
            {
                return LocatorField.ValidationRule;
            }
            // Picking "<None>" stores null and returns without notifying, in the same way as
            // SelectedFieldFormatter.
            set
            {
                if (LocatorField.ValidationRule != value)
                {
                    if (value.Name.Equals("<None>"))
                    {
                        LocatorField.ValidationRule = null;
                        return;
                    }
                    LocatorField.ValidationRule = value;
                    OnPropertyChanged("SelectedValidationRule");
                }
            }
            
        }

        /// <summary>
        /// Creates a new list on each read: single rules sorted by name, with a "&lt;None&gt;"
        /// entry first that SelectedValidationRule turns into null.
        /// </summary>
        public List<ValidationRuleBase> ValidationRulesList
        {
            get
            {
                var lst = ValidationRulesCollection.AllItemsSingle.OrderBy(p => p.Name).ToList();
                lst.Insert(0, new ValidationRuleSimple() { Name = "<None>" });
                return lst.ToList();
            }
        }

        /// <summary>
        /// The "&lt;None&gt;" entry is inserted at position 0 so that list positions line up with
        /// the 1-based GroupIndex used by SelectedGroup.
        /// </summary>
        public List<IDatabaseLocatorGroup> GroupsList
        {
            get
            {
                var dbl = ((Parent as DatabaseLocatorViewModel).DatabaseLocator);
                var lst = dbl.Groups.ToList();
                lst.Insert(0, new DatabaseLocatorGroup() { Index = 0, Name = "<None>" });
                return lst;
            }
        }

        /// <summary>
        /// GroupIndex is 1-based, and 0 means no group. Example: with groups [G1, G2], choosing G2
        /// gives IndexOf 1 and GroupIndex 2, and the getter reads Groups[2 - 1] back as G2. When
        /// GroupIndex is 0 the getter returns null, not the "&lt;None&gt;" entry.
        /// </summary>
        public IDatabaseLocatorGroup SelectedGroup
        {
            get
            {
                var dbl = ((Parent as DatabaseLocatorViewModel).DatabaseLocator);
                if (LocatorField.GroupIndex > 0)
                {
                    return dbl.Groups[LocatorField.GroupIndex - 1];
                }
                return null;
            }
            set
            {
                var dbl = ((Parent as DatabaseLocatorViewModel).DatabaseLocator);
                // The match is by name, so any group named "<None>" also clears the group. This
                // branch returns without raising a change notification.
                if (value.Name.Equals("<None>"))
                {
                    LocatorField.GroupIndex = 0;
                    return;
                }
                // A value not in Groups gives IndexOf -1 and so GroupIndex 0, which is the same as
                // no group.
                LocatorField.GroupIndex = dbl.Groups.IndexOf(value) + 1;
                OnPropertyChanged("SelectedGroup");
            }
        }
    }

}
