/*
 * Backs the pattern editor of a format-based locator. A lazily built collection of
 * LocatorPatternViewModel wraps the locator's Patterns list. Its CollectionChanged handler mirrors
 * adds and removes back into that list, so the context-menu actions only edit the view-model
 * collection and the handler keeps the model in step. ShowMatchingPatterns runs each enabled
 * pattern against a sample text and highlights the patterns that hit. ProcessResultsFile marks
 * alternatives valid or invalid against a semicolon-separated file of expected values.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System.ComponentModel;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.GridView;
using Brateria.Enterprise.Common.UI;
using System.Xaml;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Controls.Docking;
using System.Windows;
using System.Windows.Media;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels;
using System.Collections.Specialized;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common.Structures;
using Color = System.Windows.Media.Color;
using Settings = Brateria.Enterprise.Designer.Properties.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class BaseFormatLocatorViewModel : BaseLocatorViewModel
    {
        #region Fields
        private ProfileStringSelectViewModel _recognitionSettingsVm;
        private RadObservableCollection<LocatorPatternViewModel> _patterns;
        private LocatorPatternViewModel _selectedPattern;
        /// <summary>
        /// Holds the raw joined match text; MatchValue adds the display prefix on read.
        /// </summary>
        private string _matchValue;
        #endregion

        /// <summary>
        /// RecognitionSettingsVm is not set here; subclasses such as BarcodeFormatLocatorViewModel
        /// assign it.
        /// </summary>
        public BaseFormatLocatorViewModel(BaseLocator locator) : base(locator)
        {
            this.LocatorExcludePatternsVm = new LocatorExcludePatternsViewModel(locator);
            this.LocatorFilterVm = new LocatorFilterViewModel(locator);
        }

        /// <summary>
        /// Only the first entry of NewItems or OldItems is used, so each notification is treated as
        /// a single item. On Add, the pattern goes into the model list at the same index it has in
        /// Patterns, which keeps both lists in the same order. For example, adding a third item to
        /// a two-item Patterns puts its Pattern at index 2 of Locator.Patterns. Move and Replace
        /// fall into default and throw. Reset does nothing, so clearing Patterns leaves the model
        /// list as it was.
        /// </summary>
        private void patterns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    var l = Locator.Patterns;
                    var index = this.Patterns.IndexOf((LocatorPatternViewModel)e.NewItems[0]);
                    // Remove existing
                    l.Remove(((LocatorPatternViewModel)e.NewItems[0]).Pattern);
                    // Add new info
                    l.Insert(index, ((LocatorPatternViewModel)e.NewItems[0]).Pattern);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    var l2 = Locator.Patterns;
                    l2.Remove(((LocatorPatternViewModel)e.OldItems[0]).Pattern);
                    break;
                default:
                    throw new Exception("Unhandled accounts observablecollection action: " + e.Action.ToString());
                case NotifyCollectionChangedAction.Reset:
                    break;
            }
        }

        #region Properties

        /// <summary>
        /// Collapsed here; subclasses override it to show the OCR option.
        /// </summary>
        public virtual Visibility PerformOcrVisibility
        {
            get
            {
                return Visibility.Collapsed;
            }
        }

        public ProfileStringSelectViewModel RecognitionSettingsVm
        {
            get
            {
                return _recognitionSettingsVm;
            }
            set
            {
                if (_recognitionSettingsVm != value)
                {
                    _recognitionSettingsVm = value;
                    base.OnPropertyChanged("RecognitionSettingsVm");
                }
            }
        }


        /// <summary>
        /// Built on first read from Locator.Patterns. The handler is attached only after the
        /// initial fill, so those adds are not copied back into the model list.
        /// </summary>
        public RadObservableCollection<LocatorPatternViewModel> Patterns
        {
            get
            {
                if (_patterns == null)
                {
                    _patterns = new RadObservableCollection<LocatorPatternViewModel>();
                    Locator.Patterns.ForEach(p => _patterns.Add(new LocatorPatternViewModel(p)));
                    _patterns.CollectionChanged += patterns_CollectionChanged;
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
                if (_selectedPattern != value)
                {
                    _selectedPattern = value;
                    base.OnPropertyChanged("SelectedPattern");
                }
            }
        }

        /// <summary>
        /// Edits the search text of the selected pattern. With no selection the getter returns an
        /// empty string and the setter does nothing. The setter also raises SelectedPattern so
        /// bindings on the pattern refresh.
        /// </summary>
        public string SelectedItemValue
        {
            get
            {
                return (_selectedPattern != null) ? _selectedPattern.SearchPattern : "";
            }
            set
            {
                if (_selectedPattern != null && !_selectedPattern.SearchPattern.Equals(value))
                {
                    _selectedPattern.SearchPattern = value;
                    base.OnPropertyChanged("SelectedItemValue");
                    base.OnPropertyChanged("SelectedPattern");
                }
            }
        }

        public LocatorExcludePatternsViewModel LocatorExcludePatternsVm { get; set; }

        public LocatorFilterViewModel LocatorFilterVm { get; set; }


        /// <summary>
        /// The getter returns null for a null or empty value, which lets the view show nothing;
        /// otherwise it prefixes "Match result: ".
        /// </summary>
        public string MatchValue
        {
            get
            {
                return (!string.IsNullOrEmpty(_matchValue)) ? "Match result: " + _matchValue : null;
            }
            set
            {
                if (_matchValue == null || !_matchValue.Equals(value))
                {
                    _matchValue = value;
                    base.OnPropertyChanged("MatchValue");
                }
            }
        }
        #endregion

        /// <summary>
        /// Reached through RunContext with the Guid of a dictionary submenu item. That submenu
        /// exists only while a pattern is selected. The method links the dictionary and, if the
        /// search text has no "§" yet, adds the "§§" placeholder through AddValueToField. Only when
        /// that call returns null does it replace the whole search text with "§§".
        /// </summary>
        private void AddDictionary(Guid dictId)
        {
            SelectedPattern.Pattern.DictionaryId = dictId;
            if (!SelectedPattern.SearchPattern.Contains("§") && AddValueToField("§§") == null)
            {
                SelectedItemValue = "§§";
            }
            base.OnPropertyChanged("SelectedItemValue");
            base.OnPropertyChanged("SelectedPattern");
        }

        /// <summary>
        /// Clears the dictionary, strips every "§" from the search text and then revalidates the
        /// pattern.
        /// </summary>
        private void RemoveDictionary()
        {
            SelectedPattern.Pattern.Dictionary = null;
            SelectedItemValue = SelectedItemValue.Replace("§", "");  
            SelectedPattern.ValidatePattern();
            base.OnPropertyChanged("SelectedItemValue");
            base.OnPropertyChanged("SelectedPattern");
        }

        /// <summary>
        /// Adding through Patterns lets the CollectionChanged handler append the new pattern to the
        /// locator's list.
        /// </summary>
        private void AddPattern()
        {
            Pattern p = new Pattern(true);
            this.Patterns.Add(new LocatorPatternViewModel(p));
            MessageHandler.SendMessage.Invoke("New pattern added");
        }

        /// <summary>
        /// The clone is appended at the end of Patterns, and the handler places it at the same
        /// position in the model list.
        /// </summary>
        private void CopyPattern()
        {
            if (SelectedPattern != null)
            {
                var p = ObjectCopier.Clone(SelectedPattern.Pattern);
                this.Patterns.Add(new LocatorPatternViewModel(p));
                MessageHandler.SendMessage.Invoke("Pattern Copied");
            }
        }

        /// <summary>
        /// Removing from Patterns makes the handler remove the matching Pattern from the locator's
        /// list.
        /// </summary>
        private void RemovePattern()
        {
            if (SelectedPattern != null)
            {
                this.Patterns.Remove(SelectedPattern);
                MessageHandler.SendMessage.Invoke("Pattern Removed");
            }
        }

        /// <summary>
        /// Tests each enabled pattern on its own, with a fresh OcrReader, against the sample text
        /// s. A pattern with at least one hit gets a light-green background and adds a newline plus
        /// its hit texts joined by " -- ". For example, two matching patterns give two lines. Other
        /// patterns lose their highlight. MatchValue is cleared first and set only when s is not
        /// blank. Any exception stops the loop with a popup, so highlights set before it stay.
        /// </summary>
        protected internal void ShowMatchingPatterns(string s)
        {
            try
            {
                MatchValue = null;
                string msg = "";
                var patterns = Patterns.Where(p => p.Enabled);
                foreach (LocatorPatternViewModel lp in patterns)
                {
                    var reader = new OcrReader();
                    var ocrLines = reader.ProcessRegex(new List<IExtractionPattern> { lp.Pattern }, s, IgnoreEmptyAlternatives);
                    if (ocrLines is not null && ocrLines.Any())
                    {
                        lp.Background = new SolidColorBrush(Colors.LightGreen);
                        msg += Environment.NewLine + string.Join(" -- ", ocrLines.Select(p => p.Text));
                    }
                    else
                    {
                        lp.Background = null;  // Revert color
                    }
                }

                if (!string.IsNullOrWhiteSpace(s)) MatchValue = msg;
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError.Invoke(Resources.Message_PatternMatching_Title, Resources.Message_Error_PatternMatching);
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Work happens only when disposing is true; the base is disposed before the settings
        /// selector, which may be null here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
                this.RecognitionSettingsVm?.Dispose();
            }
        }
        #endregion

        #region ContextMenu
        /// <summary>
        /// Rebuilds the menu on each call so the enabled states follow the current selection. When
        /// a pattern is selected and has no dictionary, a submenu lists the dictionaries sorted by
        /// name, with each item's id being the dictionary Guid. Otherwise a remove-dictionary item
        /// is shown. Underscores in names are doubled so WPF does not read them as access-key
        /// markers.
        /// </summary>
        public override void ComposeContextMenu()
        {
            this.ContextMenuItems.Clear();
            this.ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.ContextMenu_Add, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            this.ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.ContextMenu_Copy, RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            this.ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.ContextMenu_Remove, RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            this.ContextMenuItems.Add(new ContextMenuItem(true));
            if (SelectedPattern != null && SelectedPattern.Pattern.Dictionary == null)
            {
                var ctAddDict = new ContextMenuItem("ADDDICTIONARY", Resources.ContextMenu_AddDictionary, RunContextCommand, SelectedPattern != null && DatabasesCollection.Dictionaries.Count > 0, "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png");
                var dicts = DatabasesCollection.Dictionaries.ToList().OrderBy(d => d.Name);
                foreach (var d in dicts)
                {
                    ctAddDict.SubItems.Add(new ContextMenuItem(d.Id.ToString(), d.Name.Replace("_", "__"), RunContextCommand, true));
                }
                this.ContextMenuItems.Add(ctAddDict);
            }
            else
            {
                this.ContextMenuItems.Add(new ContextMenuItem("REMOVEDICTIONARY", Resources.ContextMenu_RemoveDictionary, RunContextCommand, SelectedPattern != null, "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png"));
            }
        }

        /// <summary>
        /// Commands are matched case-insensitively. Any other parameter is taken to be a dictionary
        /// Guid from the submenu, and new Guid throws a FormatException if it is not one.
        /// </summary>
        protected override void RunContext(string param)
        {
            switch (param.ToUpper())
            {
                case "ADD":
                    AddPattern(); break;
                case "COPY":
                    CopyPattern(); break;
                case "REMOVE":
                    RemovePattern(); break;
                case "REMOVEDICTIONARY":
                    RemoveDictionary(); break;
                default:
                    AddDictionary(new Guid(param)); break;

            }
        }

        #endregion

        #region Results FileChecker
        /// <summary>
        /// Skips the first line as a header. In each later line, column 0 is matched to an
        /// alternative's FileName ignoring case, and column 1 is the expected value. The result is
        /// 1 when both values are blank, or when they are equal ignoring case after trimming the
        /// expected value; otherwise it is -1. For example, "a.tif;ABC " against the value "abc" is
        /// valid. Lines that name no alternative are ignored.
        /// </summary>
        protected override void ProcessResultsFile()
        {
            try
            {
                var lines = File.ReadAllLines(ResultsFileName);
                var copiedAlternatives = Alternatives.ToList();
                for (int i = 1; i < lines.Count(); i++)
                {
                    var data = lines[i].Split(';');
                    var alt = copiedAlternatives.FirstOrDefault(p => p.Alternative.FileName.Equals(data[0], StringComparison.InvariantCultureIgnoreCase));
                    if (alt != null)
                    {
                        if (string.IsNullOrWhiteSpace(alt.Alternative.Value) && string.IsNullOrWhiteSpace(data[1]) || (alt.Alternative.Value?.Equals(data[1].Trim(), StringComparison.InvariantCultureIgnoreCase) ?? false))
                        {
                            alt.IsResultValid = 1;
                        }
                        else
                        {
                            alt.IsResultValid = -1;
                        }
                    }
                }
                // Clearing and re-adding the same items makes bound views refresh, because
                // IsResultValid raises no change notification.
                Alternatives.Clear();
                Alternatives.AddRange(copiedAlternatives);
            }
            catch (Exception ex)
            {
                // The popup shows the exception's own message.
                MessageHandler.SendPopupError.Invoke("Error checking results file", ex.Message);
            }

        }
        #endregion
    }
}
