/*
 * Tree node view model for one ClassificationPattern, whose child nodes mirror the pattern's
 * nested Patterns list. Changes to Children are copied into Pattern.Patterns by the
 * collection-changed handler, so adding, pasting or removing a node also edits the model. Name,
 * Icon and the editor in PatternTypeVm are all derived from the pattern's MatchLogic and
 * ClassificationTypeObject, and the setters raise change notifications for those dependents.
 * Context menu commands ADD, REMOVE, COPY and PASTE reach the matching methods through RunContext.
 * Clipboard data is stored under a format key made of the pattern type name plus the executing
 * assembly version.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Collections.Specialized;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using ClassificationType = Brateria.Enterprise.Activities.Classification.Settings.ClassificationType;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.PatternTreeViewModels
{
    public class ClassificationPatternTreeViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Pattern must be assigned before RefreshPatternType, which reads its
        /// ClassificationTypeObject. The Children handler is attached last, so nothing done earlier
        /// is copied into the model.
        /// </summary>
        public ClassificationPatternTreeViewModel(TreeViewItemViewModel parent, ClassificationPattern pattern) : base(parent, false)
        {
            Pattern = pattern;
            IsExpanded = true;
            RefreshPatternType();
            Children.CollectionChanged += Children_CollectionChanged;
        }
        /// <summary>
        /// Translates node changes into model changes; only the first entry of NewItems or OldItems
        /// is handled.
        /// </summary>
        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // The pattern is removed and then inserted at the node's index, so the model
                    // order matches the nodes and a pattern already in the list is not duplicated.
                    // Example: nodes [A,D,B,C] after D is inserted at 1 and Patterns [a,b,c] give
                    // [a,d,b,c]; an index below zero appends instead.
                    var index = Children.IndexOf((TreeViewItemViewModel)e.NewItems[0]);
                    var addedPattern = ((ClassificationPatternTreeViewModel)e.NewItems[0]).Pattern;
                    Pattern.Patterns.Remove(addedPattern);
                    if (index < 0)
                        Pattern.Patterns.Add(addedPattern);
                    else
                        Pattern.Patterns.Insert(index, addedPattern);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Pattern.Patterns.Remove((e.OldItems[0] as ClassificationPatternTreeViewModel).Pattern);
                    break;
                // Reset leaves the model alone, so clearing Children does not empty
                // Pattern.Patterns.
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    // Move and Replace are not supported and throw.
                    throw new Exception("Unhandled accounts observablecollection action: " + e.Action.ToString());
            }
        }
        public ClassificationPattern Pattern { get; private set; }
        TreeViewItemViewModel _patternTypeVm;
        /// <summary>
        /// Editor view model for the pattern's concrete classification type; a change is raised
        /// only when a different reference is assigned.
        /// </summary>
        public TreeViewItemViewModel PatternTypeVm
        {
            get => _patternTypeVm;
            set
            {
                if (_patternTypeVm == value)
                    return;
                _patternTypeVm = value;
                OnPropertyChanged(nameof(PatternTypeVm));
            }
        }
        /// <summary>
        /// The getter builds the display text from the model on every read and ignores the base
        /// value the setter stores.
        /// </summary>
        public override string Name
        {
            get
            {
                switch (Pattern.MatchLogic)
                {
                    case MatchLogic.Condition:
                        switch (Pattern.ClassificationTypeObject)
                        {
                            case ClassificationType.ClassificationTypeAll:
                                return "All";
                            case ClassificationType.ClassificationTypeClassifier classifier:
                                // Example: no locator, MinConfidence 0.8, no formatter and no
                                // validation rule give "Classifier: Undefined (0.8)  - Val:
                                // Undefined", with two spaces where the formatter part is empty.
                                return $"Classifier: {(classifier.Locator != null ? classifier.Locator.Name : "Undefined")} ({classifier.MinConfidence}) {(classifier.Formatter != null ? " - Fmt: " + classifier.Formatter.Name : "")} - Val: {classifier.ValidationRule?.Name ?? "Undefined"}";
                            case ClassificationType.ClassificationTypeField @field:
                                return $"Field: {@field.ExtractionFieldName} {(@field.Formatter != null ? " - Fmt: " + @field.Formatter.Name : "")} - Val: {@field.ValidationRule?.Name ?? "Undefined"}";
                            case ClassificationType.ClassificationTypeLocator locator:
                                var patternLocator = locator.Locator;
                                // A missing locator falls back to the raw PatternTypeString.
                                if (patternLocator == null)
                                    return Pattern.PatternTypeString + ": Undefined";

                                // Each supported locator type gets its own prefix, and any other
                                // type throws.
                                switch (patternLocator.LocatorType)
                                {
                                    case LocatorTypes.BarcodeLocator:
                                        return "BarcodeLocator: " + patternLocator.Name;
                                    case LocatorTypes.FormatLocator:
                                        return "FormatLocator: " + patternLocator.Name;
                                    case LocatorTypes.ZoneLocator:
                                        return "ZoneLocator: " + patternLocator.Name;
                                    case LocatorTypes.ComboLocator:
                                        return "ComboLocator: " + patternLocator.Name;
                                    case LocatorTypes.ScriptLocator:
                                        return "ScriptLocator: " + patternLocator.Name;
                                    default:
                                        throw new NotImplementedException("Unknown locatortype: " + patternLocator.LocatorType.ToString());
                                }
                            case ClassificationType.ClassificationTypeFileName fileName:
                                return "FileName: " + fileName.Pattern;
                            case ClassificationType.ClassificationTypeIndex index:
                                return $"Index: {index.IndexInParent} - Step: {index.Step}";
                            case ClassificationType.ClassificationTypeOrigin origin:
                                return "Origin: " + origin.OriginType.ToString();
                            case ClassificationType.ClassificationTypeScript script:
                                return "Script: " + script.ScriptClass;
                            default:
                                throw new Exception("Unhandled classificationtype: " + Pattern.ClassificationType.ToString());
                        }
                    case MatchLogic.Result:
                        var result = Pattern.ClassificationTypeObject as ClassificationType.ClassificationTypeResult;
                        // An unset document type shows a placeholder instead of a lookup.
                        if (result.DocumentTypeId == Guid.Empty)
                            return "Result: <Match condition value>";

                        // Walks up the parents to the nearest ClassificationViewModel, which holds
                        // the document type names; the lookup needs the node to sit under one.
                        TreeViewItemViewModel parent = Parent;
                        while (parent != null && parent is not ClassificationViewModel)
                        {
                            parent = parent.Parent;
                        }
                        var item = (parent as ClassificationViewModel).DocumentTypesStringList.FirstOrDefault(f => f.Key == result.DocumentTypeId);
                        // A found pair whose Key is Guid.Empty is treated as no match, so the id
                        // is reported as invalid.
                        if(item.Key == Guid.Empty)
                            return "Result: <INVALID DOCUMENTTYPE>";

                        return "Result: " + item.Value;
                    default:
                        // Any other MatchLogic value gives an empty name.
                        return "";
                }
            }
            set => base.Name = value;
        }
        /// <summary>
        /// Shows the first message from validating the pattern, or an empty string when validation
        /// returns nothing.
        /// </summary>
        public string ErrDesc => Pattern.Validate(null)?.FirstOrDefault()?.ErrString?? "";
        public override string Icon
        {
            get
            {
                // Condition and Result patterns use different tree icons, and any other MatchLogic
                // throws.
                switch (Pattern.MatchLogic)
                {
                    case MatchLogic.Condition:
                        return "/Brateria.Enterprise.Designer;component/Images/a.patternmatch.png";
                    case MatchLogic.Result:
                        return "/Brateria.Enterprise.Designer;component/Images/a.arrowright.png";
                    default:
                        throw new Exception("Unhandled matchlogic type: " + Pattern.MatchLogic.ToString());
                }
            }
            set => base.Icon = value;
        }
        /// <summary>
        /// Refreshes the treeview in order to display only the available options in the view
        /// </summary>
        public void RefreshPatternType()
        {
            // Clearing first means the old editor is dropped before the type is examined; the All
            // type has no editor and leaves it null.
            PatternTypeVm = null;
            switch (Pattern.ClassificationTypeObject)
            {
                case ClassificationType.ClassificationTypeAll:
                    PatternTypeVm = null;
                    break;
                case ClassificationType.ClassificationTypeClassifier classifier:
                    PatternTypeVm = new ClassificationTypeClassifierViewModel(this, classifier);
                    break;
                case ClassificationType.ClassificationTypeField field:
                    PatternTypeVm = new ClassificationTypeFieldViewModel(this, field);
                    break;
                case ClassificationType.ClassificationTypeLocator locator:
                    PatternTypeVm = new ClassificationTypeLocatorViewModel(this, locator);
                    break;
                case ClassificationType.ClassificationTypeFileName fileName:
                    PatternTypeVm = new ClassificationTypeFileNameViewModel(this, fileName);
                    break;
                case ClassificationType.ClassificationTypeIndex index:
                    PatternTypeVm = new ClassificationTypeIndexViewModel(this, index);
                    break;
                case ClassificationType.ClassificationTypeOrigin origin:
                    PatternTypeVm = new ClassificationTypeOriginViewModel(this, origin);
                    break;
                case ClassificationType.ClassificationTypeScript script:
                    PatternTypeVm = new ClassificationTypeScriptViewModel(this, script);
                    break;
                case ClassificationType.ClassificationTypeResult result:
                    PatternTypeVm = new ClassificationTypeResultViewModel(this, result);
                    break;
                default:
                    throw new Exception("Unhandled classificationtype: " + Pattern.ClassificationType.ToString());
            }
            // A new editor can change the validation outcome, so ErrDesc is refreshed as well.
            OnPropertyChanged(nameof(ErrDesc));
        }
        public MatchLogic MatchLogic
        {
            get => Pattern.MatchLogic;
            // Writes straight to the model, then notifies everything derived from MatchLogic and
            // rebuilds the editor, which is still chosen by the existing ClassificationTypeObject.
            set
            {
                if (Pattern.MatchLogic == value)
                    return;
                Pattern.MatchLogic = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ConditionVisibility));
                OnPropertyChanged(nameof(ResultVisibility));
                OnPropertyChanged(nameof(Icon));
                OnPropertyChanged(nameof(Name));
                RefreshPatternType();
                RefreshView();
            }
        }
        /// <summary>
        /// These two visibilities are exclusive: at most one is Visible for a given MatchLogic.
        /// </summary>
        public Visibility ConditionVisibility => MatchLogic == MatchLogic.Condition ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ResultVisibility => MatchLogic == MatchLogic.Result ? Visibility.Visible : Visibility.Collapsed;
        public bool EnableMatchFields => Pattern.MatchLogic == MatchLogic.Condition;
        public ClassificationTypes PatternType
        {
            // Parsed on each read, so a PatternTypeString that is not a ClassificationTypes name
            // makes Enum.Parse throw.
            get => (ClassificationTypes)Enum.Parse(typeof(ClassificationTypes), Pattern.PatternTypeString);
            set
            {
                // The comparison is by enum name, so assigning the current value raises nothing.
                if (Pattern.PatternTypeString.Equals(value.ToString()))
                    return;
                Pattern.PatternTypeString = value.ToString();
                OnPropertyChanged();
                RefreshView();
                RefreshPatternType();
            }
        }
        /// <summary>
        /// Value and description pairs for binding the type and match logic choices.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> PatternTypesList => EnumHelper.GetAllValuesAndDescriptions<ClassificationTypes>();
        public IEnumerable<KeyValuePair<string, string>> MatchLogicList => EnumHelper.GetAllValuesAndDescriptions<MatchLogic>();
        public string CanAddPatternMessage
        {
            get
            {
                // An empty message means adding is allowed; Result patterns are treated as leaves.
                return Pattern.MatchLogic == MatchLogic.Result
                    ? "RESULT patterns cannot contain children"
                    : "";
            }
        }
        public bool CanAddPattern => String.IsNullOrEmpty(CanAddPatternMessage);
        /// <summary>
        /// Copying is always permitted, so the message is always empty.
        /// </summary>
        public string CanCopyPatternMessage => "";
        public bool CanCopyPattern => String.IsNullOrEmpty(CanCopyPatternMessage);
        public bool CanPastePattern
        {
            get
            {
                // The key includes the assembly version, so clipboard data stored under another
                // version's key is not offered for paste. Concatenating a null Version gives the
                // same key as the null-conditional ToString used here.
                if (!System.Windows.Clipboard.ContainsData(typeof(ClassificationPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString()))
                    return false;

                if (System.Windows.Clipboard.GetData(typeof(ClassificationPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version?.ToString()) is not ClassificationPattern clipboardPattern)
                    return false;
                // The clipboard pattern is cloned and checked with CanDropPattern, which returns
                // null when the drop is allowed.
                var newPattern = ObjectCopier.Clone(clipboardPattern);
                return CanDropPattern(newPattern) == null;
            }
        }
        /// <summary>
        /// Returns null when allowed or a message otherwise; only this node's MatchLogic is
        /// checked, and mergePattern is not inspected.
        /// </summary>
        public string CanDropPattern(ClassificationPattern mergePattern)
        {
            if (Pattern.MatchLogic == MatchLogic.Result)
                return "MATCH cannot contain any patterns";

            return null;
        }
        public void AddPattern()
        {
            if (!CanAddPattern)
                return;
            // New children start as Result patterns holding a fresh ClassificationTypeResult, so
            // their name shows the unset placeholder until a document type is chosen.
            var pattern = new ClassificationPattern
            {
                MatchLogic = MatchLogic.Result,
                ClassificationTypeObject = new ClassificationType.ClassificationTypeResult()
            };
            // Adding the node triggers the handler, which appends the pattern to Pattern.Patterns.
            Children.Add(new ClassificationPatternTreeViewModel(this, pattern));
        }
        public void CopyPattern()
        {
            // SetData is bracketed by StoreItems and UnStoreItems on the same pattern, so the
            // pattern is in its stored state only while it is placed on the clipboard.
            Pattern.StoreItems();
            Clipboard.SetData(typeof(ClassificationPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version, Pattern);
            Pattern.UnStoreItems();
        }
        public void PastePattern()
        {
            if (!CanPastePattern)
                return;

            var pattern = Clipboard.GetData(typeof(ClassificationPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version) as ClassificationPattern;
            // The clone gives the new node its own pattern object rather than the one read from
            // the clipboard.
            var newPattern = ObjectCopier.Clone(pattern);

            // The node is constructed with this node's parent and then re-parented to this node,
            // matching the child it is added as; the add also inserts the pattern into the model.
            var newPatternVm = new ClassificationPatternTreeViewModel(Parent, newPattern) { Parent = this };
            Children.Add(newPatternVm);
            MessageHandler.SendMessage("Pattern pasted from clipboard");
        }
        public void RemovePattern()
        {
            // Top-level patterns live in the patterns view model's PatternTreeViewItems; nested
            // ones are removed from the parent's Children, whose handler drops the pattern from
            // the parent's model.
            if (Parent is ClassificationPatternsViewModel patternsVM)
                patternsVM.PatternTreeViewItems.Remove(this);
            else
                Parent.Children.Remove(this);
        }
        /// <summary>
        /// Notifies the values derived from MatchLogic and the classification type so bound views
        /// reread them.
        /// </summary>
        protected internal void RefreshView()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Icon));
            OnPropertyChanged(nameof(EnableMatchFields));
        }
        public override void LoadChildren()
        {
            MessageHandler.Log(GetType().Name + " - LoadChildren - Begin", 1);
            // Rebuilds one node per model pattern in model order, with the rebuild wrapped between
            // SuspendNotifications and ResumeNotifications on Children.
            Children.SuspendNotifications();
            Children.Clear();

            foreach (var pattern in Pattern.Patterns)
                Children.Add(new ClassificationPatternTreeViewModel(this, pattern));

            Children.ResumeNotifications();
            MessageHandler.Log(GetType().Name + " - LoadChildren - End", -1);
        }
        public override void ComposeContextMenuTree()
        {
            // The menu is rebuilt on each call, so the ADD and PASTE enabled states reflect the
            // pattern and clipboard at that moment.
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.Message_Add, RunContextCommand, CanAddPattern, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
            ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.Message_Remove, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.Message_Copy, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            ContextMenuItems.Add(new ContextMenuItem("PASTE", Resources.ContextMenu_Paste, RunContextCommand, CanPastePattern, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
        }
        protected override void RunContext(string param)
        {
            // Commands match case-insensitively, and unknown commands are ignored.
            switch (param.ToUpper())
            {
                case "ADD":
                    AddPattern();
                    break;
                case "REMOVE":
                    RemovePattern();
                    break;
                case "COPY":
                    CopyPattern();
                    break;
                case "PASTE":
                    PastePattern();
                    break;
            }
        }
    }
}
