/*
 * Holds one BasePattern as a node in a WPF pattern tree and exposes its settings for data binding.
 * The constructor stores the pattern and builds a type-specific child view model through
 * RefreshPatternType. Setters write straight into Pattern and then call RefreshView, so the
 * computed display properties (Name, Icon, EnableMatchFields and the three visibilities) are
 * re-read from the pattern. The Can* members enforce the tree's shape: a Match node is a leaf, a
 * Not node holds at most one child, and the root has no pattern parent. Derived classes supply the
 * add, copy, remove and paste operations.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Settings.PatternTypes;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    /// <summary>
    /// Derived classes supply the editing operations, while this class holds the shared display
    /// logic and the structural checks those operations can consult.
    /// </summary>
    public abstract class BasePatternTreeViewModel : TreeViewItemViewModel
    {
        public abstract bool CanPastePattern { get; }

        public abstract void AddPattern();
        public abstract void CopyPattern();
        public abstract void RemovePattern();
        public abstract void PastePattern();

        /// <summary>
        /// Pattern must be assigned before RefreshPatternType runs, because that method reads
        /// Pattern.PatternTypeObject. IsExpanded is set to true so the node opens expanded.
        /// </summary>
        public BasePatternTreeViewModel(TreeViewItemViewModel parent, BasePattern pattern, bool allowAllPatternTypes)
            : base(parent, false, "")
        {
            Pattern = pattern;

            AllowAllPatternTypes = allowAllPatternTypes;

            IsExpanded = true;

            RefreshPatternType();
        }

        /// <summary>
        /// Every property below reads or writes through this object. In the code shown here it is
        /// assigned only in the constructor.
        /// </summary>
        public BasePattern Pattern { get; private set; }

        public Applications PatternApplication
        {
            get
            {
                // Only rule patterns have an application; the others (extraction and
                // classification patterns) report FileImport, which nothing reads for them.
                return ((Pattern as RulePattern)?.PatternApplication ?? Applications.FileImport);
            }
        }

        /// <summary>
        /// Stays null when the pattern's type object matches none of the types tested in
        /// RefreshPatternType.
        /// </summary>
        private PatternTypeSimpleViewModel _patternTypeVm;

        /// <summary>
        /// Raises a change notification only when the reference actually changes.
        /// </summary>
        public PatternTypeSimpleViewModel PatternTypeVm
        {
            get => _patternTypeVm;
            set
            {
                if (_patternTypeVm != value)
                {
                    _patternTypeVm = value;
                    OnPropertyChanged(nameof(PatternTypeVm));
                }
            }
        }

        /// <summary>
        /// Stored from the constructor argument and protected, so derived classes can read or
        /// change it.
        /// </summary>
        protected bool AllowAllPatternTypes { get; set; }

        /// <summary>
        /// Only Match nodes get a text label, and And, Or and Not nodes return an empty string. The
        /// type tests below run in order and the first hit returns. For example, a
        /// PatternTypeAttCount with PatternTypeString "Att", MatchObject "pdf", CompareLogic
        /// Greater and Count 2 yields "Att: pdf  Greater  2".
        /// </summary>
        public override string Name
        {
            get
            {
                switch (Pattern.MatchLogic)
                {
                    case MatchLogic.Match:
                        // This test runs before any type-object test, so an "All" pattern shows
                        // only that word, whatever its type object is.
                        if (Pattern.PatternTypeString.Equals("All"))
                            return Pattern.PatternTypeString;

                        if (Pattern.PatternTypeObject is PatternTypeAttCount)
                        {
                            var _patternTypeAttAnnotation = Pattern.PatternTypeObject as PatternTypeAttCount;
                            return Pattern.PatternTypeString + ": " + Pattern.MatchObject + "  " + _patternTypeAttAnnotation.CompareLogic + "  " + _patternTypeAttAnnotation.Count.ToString();
                        }

                        if (Pattern.PatternTypeObject is PatternTypePdfType)
                        {
                            var _patternTypePdfType = Pattern.PatternTypeObject as PatternTypePdfType;
                            return Pattern.PatternTypeString + ": " + Pattern.MatchObject + "  " + _patternTypePdfType.CompareLogic + "  " + _patternTypePdfType.Count.ToString();
                        }

                        if (Pattern.PatternTypeObject is PatternTypeScript)
                        {
                            var _patternTypeScript = Pattern.PatternTypeObject as PatternTypeScript;
                            return Pattern.PatternTypeString + ": " + _patternTypeScript.ScriptClass;
                        }

                        // Barcode locators show only their name. The other locator kinds append
                        // TargetType in parentheses, but only when the pattern is a RulePattern. A
                        // new LocatorTypes member reaches the default case and throws, so it needs
                        // its own case here.
                        if (Pattern.PatternTypeObject is PatternTypeLocator)
                        {
                            var _locator = (Pattern.PatternTypeObject as PatternTypeLocator).Locator;
                            if (_locator != null)
                            {
                                switch (_locator.LocatorType)
                                {
                                    case LocatorTypes.BarcodeLocator: return "BarcodeLocator: " + _locator.Name;
                                    case LocatorTypes.FormatLocator: return "FormatLocator: " + _locator.Name + (Pattern is RulePattern ? $" ({(Pattern.PatternTypeObject as PatternTypeLocator).TargetType})" : "");
                                    case LocatorTypes.ZoneLocator: return "ZoneLocator: " + _locator.Name + (Pattern is RulePattern ? $" ({(Pattern.PatternTypeObject as PatternTypeLocator).TargetType})" : "");
                                    case LocatorTypes.ComboLocator: return "ComboLocator: " + _locator.Name + (Pattern is RulePattern ? $" ({(Pattern.PatternTypeObject as PatternTypeLocator).TargetType})" : "");
                                    case LocatorTypes.ScriptLocator: return "ScriptLocator: " + _locator.Name + (Pattern is RulePattern ? $" ({(Pattern.PatternTypeObject as PatternTypeLocator).TargetType})" : "");
                                    default: throw new NotImplementedException("Unknown locatortype: " + _locator.LocatorType.ToString());
                                }
                            }
                            else
                            {
                                // A locator type object with no locator assigned still gets a
                                // label instead of causing a null dereference.
                                return Pattern.PatternTypeString + ": Undefined";
                            }
                        }

                        if (Pattern.PatternTypeObject is PatternTypeFileName)
                        {
                            return "FileName: " + (Pattern.PatternTypeObject as PatternTypeFileName).Pattern;
                        }

                        if (Pattern.PatternTypeObject is PatternTypeImportField)
                        {
                            // MatchObject here is this view model's property, which returns
                            // Pattern.MatchObject.
                            return "ImportField: " + (Pattern.PatternTypeObject as PatternTypeImportField).FieldName + " : " + MatchObject;
                        }

                        if (Pattern.PatternTypeObject is PatternTypeField)
                        {
                            var @field = Pattern.PatternTypeObject as PatternTypeField;
                            // The formatter part is left out when Formatter is null, and a missing
                            // validation rule shows as "Undefined". For example, field "Total"
                            // with no formatter and rule "Amount" yields "ExtractionField: Total -
                            // Val: Amount".
                            return "ExtractionField: " + @field.ExtractionFieldName + (@field.Formatter != null ? $" - Fmt: {@field.Formatter.Name}" : "") + " - Val: " + (@field.ValidationRule != null ? $"{@field.ValidationRule.Name}" : "Undefined");
                        }

                        if (Pattern.PatternTypeObject is PatternTypeOrigin)
                        {
                            return "Origin: " + (Pattern.PatternTypeObject as PatternTypeOrigin).OriginType.ToString();
                        }

                        if (Pattern.PatternTypeObject is PatternTypePeriod)
                        {
                            return "Date between: " + (Pattern.PatternTypeObject as PatternTypePeriod).DateAfter.ToString() + " and " + (Pattern.PatternTypeObject as PatternTypePeriod).DateBefore.ToString();
                        }

                        // This check comes after all type-object checks, so a matching type object
                        // above wins even when MatchObjectType is Dictionary. With no dictionary
                        // selected, the label ends in "§§".
                        if (Pattern.MatchObjectType == MatchObjectTypes.Dictionary)
                        {
                            var dict = Pattern.Dictionary;
                            return dict != null
                                ? $"{Pattern.PatternTypeString}: §{dict.Name}§"
                                : $"{Pattern.PatternTypeString}: §§";
                        }

                        return Pattern.PatternTypeString + ": " + Pattern.MatchObject;
                    default:
                        return "";
                }
            }
            // The stored base value is never read by the getter, so the displayed name is always
            // computed from the pattern.
            set
            {
                base.Name = value;
            }
        }

        /// <summary>
        /// A Match node shows a dictionary image or a match image depending on MatchObjectType. Any
        /// MatchLogic value without a case here throws while the tree renders.
        /// </summary>
        public override string Icon
        {
            get
            {
                switch (Pattern.MatchLogic)
                {
                    case MatchLogic.Match:
                        return Pattern.MatchObjectType == MatchObjectTypes.Dictionary
                               ? "/Brateria.Enterprise.Designer;component/Images/a.dictionary.png"
                               : "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case MatchLogic.And:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternand.png";
                    case MatchLogic.Or:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternor.png";
                    case MatchLogic.Not:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternnot.png";
                    default:
                        throw new Exception("Unhandled matchlogic type: " + Pattern.MatchLogic.ToString());
                }
            }
            set
            {
                base.Icon = value;
            }
        }

        /// <summary>
        /// The type tests are independent ifs, so if an object passed more than one test, the last
        /// assignment would win. Resetting to null first leaves the property null when no test
        /// matches. Only the visibility properties are notified here, and Name and Icon are not.
        /// </summary>
        public void RefreshPatternType()
        {
            PatternTypeVm = null;

            if (Pattern.PatternTypeObject is PatternTypeScript) PatternTypeVm = new PatternTypeScriptViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypeLocator) PatternTypeVm = new PatternTypeLocatorViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypeImportField) PatternTypeVm = new PatternTypeImportFieldViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypeField) PatternTypeVm = new PatternTypeFieldViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypeFileName) PatternTypeVm = new PatternTypeFileNameViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypeOrigin) PatternTypeVm = new PatternTypeOriginViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypeAttCount) PatternTypeVm = new PatternTypeAttCountViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypePdfType) PatternTypeVm = new PatternTypePdfTypeViewModel(this, Pattern.PatternTypeObject);
            if (Pattern.PatternTypeObject is PatternTypePeriod) PatternTypeVm = new PatternTypePeriodViewModel(this, Pattern.PatternTypeObject);

            OnPropertyChanged("PatternSpecPropVisibility");
            OnPropertyChanged("DictionaryVisibility");
            OnPropertyChanged("MatchObjectVisibility");
        }

        /// <summary>
        /// The value goes through Pattern.SetMatchLogic instead of a property, and only when it
        /// differs. RefreshView follows because Name, Icon, EnableMatchFields and all three
        /// visibilities depend on MatchLogic.
        /// </summary>
        public MatchLogic MatchLogic
        {
            get
            {
                return Pattern.MatchLogic;
            }
            set
            {
                if (Pattern.MatchLogic != value)
                {
                    Pattern.SetMatchLogic(value);
                    OnPropertyChanged("MatchLogic");

                    RefreshView();
                }
            }
        }

        /// <summary>
        /// Unlike MatchLogic, this setter has no equality check, so every assignment notifies and
        /// refreshes. The Dictionary choice switches Icon, Name and which of MatchObjectVisibility
        /// or DictionaryVisibility is shown.
        /// </summary>
        public MatchObjectTypes MatchObjectType
        {
            get
            {
                return Pattern.MatchObjectType;
            }
            set
            {
                Pattern.MatchObjectType = value;
                OnPropertyChanged("MatchObjectType");

                RefreshView();
            }
        }

        /// <summary>
        /// No RefreshView is called, because none of the computed display properties in this class
        /// read the comparator.
        /// </summary>
        public MatchComparators MatchComparator
        {
            get
            {
                return Pattern.MatchComparator;
            }
            set
            {
                Pattern.MatchComparator = value;
                OnPropertyChanged("MatchComparator");
            }
        }

        /// <summary>
        /// RefreshView is needed because Name includes the match object for most pattern types.
        /// </summary>
        public string MatchObject
        {
            get
            {
                return Pattern.MatchObject;
            }
            set
            {
                Pattern.MatchObject = value;
                OnPropertyChanged("MatchObject");

                RefreshView();
            }
        }

        /// <summary>
        /// True only for Match leaves, since And, Or and Not nodes carry no match settings of their
        /// own.
        /// </summary>
        public bool EnableMatchFields
        {
            get { return Pattern.MatchLogic == MatchLogic.Match; }
        }
        /// <summary>
        /// The pattern-specific properties show only for Match patterns whose type object is not
        /// Period, Origin, Field, FileName or Script and whose type string is not "All". Locator,
        /// ImportField, AttCount and PdfType patterns, and patterns with no type object, still show
        /// them.
        /// </summary>
        public Visibility PatternSpecPropVisibility
        {
            get
            {
                if (Pattern.MatchLogic == MatchLogic.Match
                    && !(Pattern.PatternTypeObject is PatternTypePeriod)
                    && !(Pattern.PatternTypeObject is PatternTypeOrigin)
                    && !(Pattern.PatternTypeObject is PatternTypeField)
                    && !(Pattern.PatternTypeObject is PatternTypeFileName)
                    && !(Pattern.PatternTypeObject is PatternTypeScript)
                    && !Pattern.PatternTypeString.Equals("All"))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// This shares the PatternSpecPropVisibility condition and adds the test that
        /// MatchObjectType is not Dictionary.
        /// </summary>
        public Visibility MatchObjectVisibility
        {
            get
            {
                if (Pattern.MatchLogic == MatchLogic.Match
                    && Pattern.MatchObjectType != MatchObjectTypes.Dictionary
                    && !(Pattern.PatternTypeObject is PatternTypePeriod)
                    && !(Pattern.PatternTypeObject is PatternTypeOrigin)
                    && !(Pattern.PatternTypeObject is PatternTypeField)
                    && !(Pattern.PatternTypeObject is PatternTypeFileName)
                    && !(Pattern.PatternTypeObject is PatternTypeScript)
                    && !Pattern.PatternTypeString.Equals("All"))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// This mirrors MatchObjectVisibility on MatchObjectType, so at most one of the two is
        /// visible, and both collapse whenever PatternSpecPropVisibility does.
        /// </summary>
        public Visibility DictionaryVisibility
        {
            get
            {
                if (Pattern.MatchLogic == MatchLogic.Match
                    && Pattern.MatchObjectType == MatchObjectTypes.Dictionary
                    && !(Pattern.PatternTypeObject is PatternTypePeriod)
                    && !(Pattern.PatternTypeObject is PatternTypeOrigin)
                    && !(Pattern.PatternTypeObject is PatternTypeField)
                    && !(Pattern.PatternTypeObject is PatternTypeFileName)
                    && !(Pattern.PatternTypeObject is PatternTypeScript)
                    && !Pattern.PatternTypeString.Equals("All"))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The object cast makes the comparison by reference. The `as Dictionary` cast turns a
        /// BaseDataset that is not a Dictionary into null, and that null is what gets stored.
        /// </summary>
        public BaseDataset SelectedDictionary
        {
            get { return Pattern.Dictionary; }
            set
            {
                if ((object)Pattern.Dictionary != value)
                {
                    Pattern.Dictionary = value as Dictionary;
                    OnPropertyChanged("SelectedDictionary");

                    RefreshView();
                }
            }
        }
        /// <summary>
        /// A new list is built from DatabasesCollection.Dictionaries on each read, so changes to
        /// that collection appear the next time the binding reads the property.
        /// </summary>
        public List<BaseDataset> DictionariesList { get { return DatabasesCollection.Dictionaries.ToList<BaseDataset>(); } }
        /// <summary>
        /// These pair enum values with their descriptions for binding selectable options. Each read
        /// calls EnumHelper again.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> MatchLogicList { get { return EnumHelper.GetAllValuesAndDescriptions<MatchLogic>(); } }
        public IEnumerable<KeyValuePair<string, string>> MatchObjectTypesList { get { return EnumHelper.GetAllValuesAndDescriptions<MatchObjectTypes>(); } }
        public IEnumerable<KeyValuePair<string, string>> MatchComparatorsList { get { return EnumHelper.GetAllValuesAndDescriptions<MatchComparators>(); } }
        public IEnumerable<KeyValuePair<string, string>> ParamLogicList { get { return EnumHelper.GetAllValuesAndDescriptions<CompareLogic>(); } }

        /// <summary>
        /// An empty string means the add is allowed, and any other text is the reason for refusing.
        /// And and Or nodes accept any number of children. A Not node with one child refuses: for
        /// example, with Patterns.Count equal to 1, the check 1 &gt;= 1 holds.
        /// </summary>
        public string CanAddPatternMessage
        {
            get
            {
                if (Pattern.MatchLogic == MatchLogic.Match)
                {
                    return "MATCH objects cannot contain children";
                }
                else if (Pattern.MatchLogic == MatchLogic.Not && Pattern.Patterns.Count >= 1)
                {
                    return "NOT conditions can only contain 1 child";
                }

                return "";
            }
        }

        /// <summary>
        /// This is derived from the message, so the flag and the shown reason cannot disagree.
        /// </summary>
        public bool CanAddPattern
        {
            get
            {
                return string.IsNullOrEmpty(CanAddPatternMessage);
            }
        }

        /// <summary>
        /// A node whose parent is not a pattern node is the root, and the root is refused.
        /// </summary>
        public string CanRemovePatternMessage
        {
            get
            {
                if (!(Parent is BasePatternTreeViewModel))
                    return "Top condition cannot be moved";

                return "";
            }
        }

        public bool CanRemovePattern
        {
            get
            {
                return string.IsNullOrEmpty(CanRemovePatternMessage);
            }
        }

        /// <summary>
        /// The capacity checked is the parent's, not this node's. The copy joins the parent, so a
        /// Not parent that already holds this node (count 1) refuses the copy.
        /// </summary>
        public string CanCopyPatternMessage
        {
            get
            {
                if (!(Parent is BasePatternTreeViewModel))
                    return "Only 1 top condition can exist";

                var parentVm = Parent as BasePatternTreeViewModel;

                if (parentVm.Pattern.MatchLogic == MatchLogic.Not && parentVm.Pattern.Patterns.Count >= 1)
                    return "NOT condition can only contain 1 child";

                return "";
            }
        }

        public bool CanCopyPattern
        {
            get
            {
                return string.IsNullOrEmpty(CanCopyPatternMessage);
            }
        }

        /// <summary>
        /// This returns null when the drop is allowed, whereas the other checks use an empty
        /// string. The walk up the ancestors stops a pattern from being dropped onto itself or any
        /// of its descendants. For example, dragging A onto its grandchild C reaches A on the
        /// second step up. The last branch refuses any drop onto a child of a Not node, even when
        /// that child is an And or an Or.
        /// </summary>
        public string CanDropPattern(BasePattern mergePattern)
        {
            var tviTarget = this;

            while (tviTarget != null)
            {
                if (tviTarget.Pattern == mergePattern)
                    return "Pattern cannot be added to itself or its children";

                tviTarget = tviTarget.Parent as BasePatternTreeViewModel;
            }

            if (Pattern.MatchLogic == MatchLogic.Match)
            {
                return "MATCH cannot contain any patterns";
            }
            else if (Pattern.MatchLogic == MatchLogic.Not && Pattern.Patterns.Count > 0)
            {
                return "NOT can only contain 1 pattern";
            }
            else if (Parent is BasePatternTreeViewModel && (Parent as BasePatternTreeViewModel).MatchLogic == MatchLogic.Not)
            {
                return "NOT can only contain 1 pattern";
            }

            return null;
        }

        /// <summary>
        /// This re-raises every computed display property after a pattern change. It does not
        /// rebuild PatternTypeVm, so a change of type object also needs RefreshPatternType.
        /// </summary>
        protected internal void RefreshView()
        {
            OnPropertyChanged("Name");
            OnPropertyChanged("Icon");
            OnPropertyChanged("EnableMatchFields");
            OnPropertyChanged("PatternSpecPropVisibility");
            OnPropertyChanged("DictionaryVisibility");
            OnPropertyChanged("MatchObjectVisibility");
        }
    }
}
