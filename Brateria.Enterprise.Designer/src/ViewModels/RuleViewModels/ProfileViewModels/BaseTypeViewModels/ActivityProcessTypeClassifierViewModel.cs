/*
 * Exposes an ActivityProcessTypeClassifier settings object as a tree view node, so its confidence
 * threshold and locator can be edited through bindings. Each setter writes straight into the
 * shared Settings instance. It then raises a change notice for itself and asks the parent node to
 * re-raise Name and ErrDesc, so edits show up in the parent's label and error text. LocatorsList
 * supplies the choices for the locator selection.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.PatternTreeViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;
/// <summary>
/// Treeview item for a classifier type.
/// </summary>
public class ActivityProcessTypeClassifierViewModel : TreeViewItemViewModel
{

    /// <summary>
    /// The settings object is kept by reference, so every edit made through this node changes the
    /// caller's instance in place.
    /// </summary>
    public ActivityProcessTypeClassifierViewModel(TreeViewItemViewModel parent, ActivityProcessTypeClassifier sepType) :
        base(parent, false, "")
    {
        Settings = sepType;
    }

    public ActivityProcessTypeClassifier Settings { get; set; }

    /// <summary>
    /// Get or set min confidence threshold value.
    /// </summary>
    public int MinConfidence
    {
        get { return Settings.MinConfidence; }
        set
        {
            if (Settings.MinConfidence != value)
            {
                Settings.MinConfidence = value;
                OnPropertyChanged("MinConfidence");
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }
    }
    /// <summary>
    /// Get or set locator.
    /// </summary>
    public BaseLocator SelectedLocator
    {
        // Yields null when the stored locator is not a BaseLocator.
        get { return Settings.Locator as BaseLocator; }
        set
        {
            // Compared by reference, so selecting a different but equal locator instance still
            // counts as a change and is stored.
            if (!ReferenceEquals(Settings.Locator, value))
            {
                Settings.Locator = value;
                OnPropertyChanged("SelectedLocator");
                Parent.OnPropertyChanged("Name");
                Parent.OnPropertyChanged("ErrDesc");
            }
        }
    }

    /// <summary>
    /// Get list of available locators.
    /// </summary>
    public static List<BaseLocator> LocatorsList
    {
        get
        {
            // Builds a fresh list on every read from five locator collections, sorted by name.
            // Entries that appear in more than one collection are kept as duplicates, since Concat
            // does not merge them.
            return LocatorsCollection.ClassLocators.Concat(LocatorsCollection.ContentMatchLocators).
                Concat(LocatorsCollection.SelectionListLocators).Concat(LocatorsCollection.SelectionListModelLocators).Concat(LocatorsCollection.OnnxClassifierLocators).
                OrderBy(p => p.Name).ToList();
        }
    }
}
