/*
 * Tree view nodes for the classifier, field, file name, index, locator, origin, result and script
 * settings of a classification profile. Each node wraps one settings object, and its setters write
 * into that object, raise their own change notice and usually ask the parent to re-raise Name and
 * ErrDesc. Formatter and validation rule selections offer a "<None>" placeholder at the top of
 * their lists and store null when it is picked. The result and script nodes walk up the Parent
 * chain to the nearest ClassificationViewModel to read its document types or its profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Classification.Settings.ClassificationType;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.PatternTreeViewModels;

public class ClassificationTypeClassifierViewModel : ActivityProcessTypeClassifierViewModel
{
    public ClassificationTypeClassifierViewModel(TreeViewItemViewModel parent, ActivityProcessTypeClassifier type)
        : base(parent, type)
    {
    }

    /// <summary>
    /// Hides the base Settings with a typed view. It is null when the wrapped object is not a
    /// ClassificationTypeClassifier, and every member below reads through it.
    /// </summary>
    public ClassificationTypeClassifier Settings
    {
        get { return base.Settings as ClassificationTypeClassifier; }
    }
    /// <summary>
    /// Get or set selected field formatter item in the combo box.
    /// </summary>
    public FieldFormatterBase SelectedFieldFormatter
    {
        get { return Settings.Formatter; }
        set
        {
            if (!ReferenceEquals(Settings.Formatter, value))
            {
                // The "<None>" placeholder is matched by name rather than by reference, because
                // the list getter creates a new placeholder on each read. Picking it clears the
                // formatter to null; on that path only the parent notices are raised, not this
                // property's own.
                if (value.Name.Equals("<None>"))
                    Settings.Formatter = null;
                else
                {
                    Settings.Formatter = value;
                    OnPropertyChanged("SelectedFieldFormatter");
                }
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }
    }

    /// <summary>
    /// Get list of available field formatters.
    /// </summary>
    public List<FieldFormatterBase> FieldFormattersList
    {
        get
        {
            // Built anew on each read: all formatters sorted by name, then the placeholder put at
            // index 0, giving for example [<None>, A, B].
            var list = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
            list.Insert(0, new FieldFormatterSimple { Name = "<None>" });
            return list;
        }
    }
    /// <summary>
    /// Get or set selected regular expression item in the combo box.
    /// </summary>
    public ValidationRuleBase SelectedValidationRule
    {
        get { return Settings.ValidationRule; }
        set
        {
            if (!ReferenceEquals(Settings.ValidationRule, value))
            {

                // As with the formatter, the placeholder is recognised by its name and is stored
                // as a null rule.
                if (value.Name.Equals("<None>"))
                    Settings.ValidationRule = null;
                else
                {
                    Settings.ValidationRule = value;
                    OnPropertyChanged("SelectedValidationRule");
                }
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }
    }

    /// <summary>
    /// Get list of available regular expressions.
    /// </summary>
    public List<ValidationRuleBase> ValidationRulesList
    {
        get
        {
            // Rules implementing IValidationRuleMulti are left out. The rest are sorted by name
            // and placed behind the placeholder.
            var list = ValidationRulesCollection.AllItems.Where(p => !(p is Common.Interfaces.IValidationRuleMulti)).OrderBy(p => p.Name).ToList();
            list.Insert(0, new ValidationRuleSimple { Name = "<None>" });
            return list;
        }
    }
}

public sealed class ClassificationTypeFieldViewModel : ActivityProcessTypeFieldViewModel
{
    public ClassificationTypeFieldViewModel(TreeViewItemViewModel parent, ActivityProcessTypeField type) : base(parent, type)
    {
        // Every field node of this kind starts with its extraction field type set to Document.
        ExtractionFieldType = FieldTypes.Document;
    }

    /// <summary>
    /// Typed view of the base Settings. It is null if the wrapped object is not a
    /// ClassificationTypeField.
    /// </summary>
    public ClassificationTypeField Settings
    {
        get { return base.Settings as ClassificationTypeField; }
    }
    /// <summary>
    /// Get or set selected field formatter item in the combo box.
    /// </summary>
    public FieldFormatterBase SelectedFieldFormatter
    {
        get { return Settings.Formatter; }
        set
        {
            if (!ReferenceEquals(Settings.Formatter, value))
            {
                // Same placeholder handling as the classifier node: choosing "<None>" stores null
                // and skips this property's own notice.
                if (value.Name.Equals("<None>"))
                    Settings.Formatter = null;
                else
                {
                    Settings.Formatter = value;
                    OnPropertyChanged("SelectedFieldFormatter");
                }
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }
    }

    /// <summary>
    /// Get list of available field formatters.
    /// </summary>
    public static List<FieldFormatterBase> FieldFormattersList
    {
        get
        {
            // Static here, unlike the classifier node's list, but built the same way on each read
            // with the placeholder first.
            var list = FieldFormattersCollection.AllItems.OrderBy(p => p.Name).ToList();
            list.Insert(0, new FieldFormatterSimple { Name = "<None>" });
            return list;
        }
    }
    /// <summary>
    /// Get or set selected regular expression item in the combo box.
    /// </summary>
    public ValidationRuleBase SelectedValidationRule
    {
        get { return Settings.ValidationRule; }
        set
        {
            if (!ReferenceEquals(Settings.ValidationRule, value))
            {
                
                if (value.Name.Equals("<None>"))
                    Settings.ValidationRule = null;
                else
                {
                    Settings.ValidationRule = value;
                    OnPropertyChanged("SelectedValidationRule");
                }
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }
    }

    /// <summary>
    /// Get list of available regular expressions.
    /// </summary>
    public static List<ValidationRuleBase> ValidationRulesList
    {
        get
        {
            // Multi-rules are filtered out before sorting, as in the classifier node.
            var list = ValidationRulesCollection.AllItems.Where(p=>!(p is Common.Interfaces.IValidationRuleMulti)).OrderBy(p => p.Name).ToList();
            list.Insert(0, new ValidationRuleSimple { Name = "<None>" });
            return list;
        }
    }
}

public class ClassificationTypeFileNameViewModel : TreeViewItemViewModel
{
    public ClassificationTypeFileNameViewModel(TreeViewItemViewModel parent, ClassificationTypeFileName type)
        : base(parent, false)
    {
        Settings = type;
    }

    public ClassificationTypeFileName Settings { get; set; }

    /// <summary>
    /// Get or set file name pattern.
    /// </summary>
    public string Pattern
    {
        get { return Settings.Pattern; }
        set
        {
            // Writes unconditionally, so assigning the same pattern again still raises all three
            // notices.
            Settings.Pattern = value;
            OnPropertyChanged("Pattern");
            Parent.OnPropertyChanged("Name");
            Parent.OnPropertyChanged("ErrDesc");
        }
    }
}

public class ClassificationTypeIndexViewModel : TreeViewItemViewModel
{
    public ClassificationTypeIndexViewModel(TreeViewItemViewModel parent, ClassificationTypeIndex type)
        : base(parent, false)
    {
        Settings = type;
    }

    public ClassificationTypeIndex Settings { get; set; }

    /// <summary>
    /// Get or set index in parent.
    /// </summary>
    public string IndexInParent
    {
        get { return Settings.IndexInParent; }
        set
        {
            // A null stored index counts as different from any value, so the first assignment
            // always goes through.
            if (Settings.IndexInParent == null || !Settings.IndexInParent.Equals(value))
            {
                // The value is first passed to ProcessPagesGenerator.GenerateProcessPages with 5
                // and the current Step, and the result is discarded. If that call throws, the
                // exception is swallowed and the value is not stored, but the parent is still told
                // to refresh Name and ErrDesc.
                try
                {
                    ProcessPagesGenerator.GenerateProcessPages(value, 5, Step);
                    Settings.IndexInParent = value;
                    OnPropertyChanged("IndexInParent");
                }
                catch (Exception)
                { }
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }
    }

    /// <summary>
    /// Get or set step.
    /// </summary>
    public int Step
    {
        get { return Settings.Step; }
        set
        {
            // The static Equals compares the boxed ints by value, so an unchanged step returns
            // before any notice is raised.
            if (Equals(value, Settings.Step)) return;
            Settings.Step = value;
            OnPropertyChanged("Step");
            Parent.OnPropertyChanged("Name");
            Parent.OnPropertyChanged("ErrDesc");
        }
    }
}

public sealed class ClassificationTypeLocatorViewModel : ActivityProcessTypeLocatorViewModel
{
    public ClassificationTypeLocatorViewModel(TreeViewItemViewModel parent, ActivityProcessTypeLocator type) : base(parent, type)
    {
    }
}

public class ClassificationTypeOriginViewModel : TreeViewItemViewModel
{
    public ClassificationTypeOriginViewModel(TreeViewItemViewModel parent, ClassificationTypeOrigin type) : base(parent, false)
    {
        Settings = type;
    }

    public ClassificationTypeOrigin Settings { get; set; }

    /// <summary>
    /// Get or set origintype.
    /// </summary>
    public OriginTypes OriginType
    {
        get { return Settings.OriginType; }
        set
        {
            // Unchanged origin types return early, so no notices are raised for them.
            if (Equals(value, Settings.OriginType)) return;
            Settings.OriginType = value;
            OnPropertyChanged("OriginType");
            Parent.OnPropertyChanged("Name");
            Parent.OnPropertyChanged("ErrDesc");
        }
    }

    /// <summary>
    /// Get list of available origin items.
    /// </summary>
    public static IEnumerable<KeyValuePair<String, String>> OriginTypesList
    {
        // Supplies pairs of strings for every OriginTypes value, as returned by
        // EnumHelper.GetAllValuesAndDescriptions.
        get { return EnumHelper.GetAllValuesAndDescriptions<OriginTypes>(); }
    }
}

public sealed class ClassificationTypeResultViewModel : TreeViewItemViewModel
{
    public ClassificationTypeResultViewModel(TreeViewItemViewModel parent, ClassificationTypeResult type) : base(parent, false)
    {
        Settings = type;
    }

    public ClassificationTypeResult Settings { get; set; }

    /// <summary>
    /// Get or set IsOptionalResult property.
    /// </summary>
    public bool IsOptionalResult
    {
        get { return Settings.IsOptionalResult; }
        set
        {
            // Only this node's own notice is raised; the parent is not asked to refresh.
            if (Settings.IsOptionalResult != value)
            {
                Settings.IsOptionalResult = value;
                OnPropertyChanged("IsOptionalResult");
            }
        }
    }

    /// <summary>
    /// Get or set selected document type.
    /// </summary>
    public KeyValuePair<Guid, string> SelectedDocumentType
    {
        get
        {
            // An empty id is shown as the first list entry. First throws if the list is empty.
            if (Settings.DocumentTypeId == Guid.Empty)
                return DocumentTypesList.First();
            // When no entry has the stored id, FirstOrDefault gives a default pair with an empty
            // Guid key and a null name.
            return DocumentTypesList.FirstOrDefault(p => p.Key == Settings.DocumentTypeId);
        }
        set
        {
            // Stores only the key; the display name stays in the list.
            Settings.DocumentTypeId = value.Key;
            OnPropertyChanged("SelectedDocumentType");
            Parent.OnPropertyChanged("Name");
            Parent.OnPropertyChanged("ErrDesc");
        }
    }
    private List<KeyValuePair<Guid, string>> _documentTypesList;
    /// <summary>
    /// Get list of available document types.
    /// </summary>
    public List<KeyValuePair<Guid, string>> DocumentTypesList
    {
        get
        {
            // Climbs the Parent chain to the nearest ClassificationViewModel ancestor and takes
            // its DocumentTypesStringList on every read, keeping the reference in
            // _documentTypesList.
            var p = Parent;
            while (p != null && !(p is ClassificationViewModel))
                p = p.Parent;

            _documentTypesList = (p as ClassificationViewModel).DocumentTypesStringList;
            return _documentTypesList;
        }
    }
}

public class ClassificationTypeScriptViewModel : ActivityProcessTypeScriptViewModel
{
    public ClassificationTypeScriptViewModel(TreeViewItemViewModel parent, ActivityProcessTypeScript type) : 
        base(parent, type, "Classification", "SampleClassification")
    {
    }

    public override bool CanRemoveScript
    {
        get
        {
            // A node without a script class name never allows removal.
            if (string.IsNullOrWhiteSpace(Settings.ScriptClass))
                return false;

            // Walks up from this node to the nearest ClassificationViewModel, whose Settings is
            // the profile being edited.
            TreeViewItemViewModel p = this;
            while (!(p is ClassificationViewModel))
                p = p.Parent;

            var currProfile = (p as ClassificationViewModel).Settings;
            int count = 0;
            // HasScript returns a number, and these numbers are summed over every pattern of the
            // current profile, then over every other classification profile.
            foreach (var pattern in currProfile.Patterns)
            {
                count += pattern.HasScript(Settings.ScriptClass);
            }

            // Profiles sharing the current profile's Id are skipped, so its patterns are not
            // counted twice. The total is checked after each profile, and the search stops as soon
            // as the script is used more than once.
            foreach (ClassificationSettings clsProfile in ProfilesCollection.ClassificationSettingsProfiles.Where(profile => !profile.Id.Equals(currProfile.Id)))
            {
                foreach (var pattern in clsProfile.Patterns)
                {
                    count += pattern.HasScript(Settings.ScriptClass);
                }
                if (count > 1)
                    return false;
            }

            // Covers the case where the current profile alone pushes the count past one, or no
            // other profile exists. For example, one use here plus one in another profile gives 2,
            // so removal is refused; a single use gives 1 and allows it.
            if (count > 1)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Makes the edit, remove and rename commands re-check whether they can run, for instance after
    /// the answer from CanRemoveScript may have changed.
    /// </summary>
    internal void RefreshView()
    {
        EditScriptCommand.InvalidateCanExecute();
        RemoveScriptCommand.InvalidateCanExecute();
        RenameScriptCommand.InvalidateCanExecute();
    }
}
