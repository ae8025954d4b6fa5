/*
 * Supplies the Profiles node of the Designer tree as one shared instance. Its children are one
 * BaseProfilesViewModel per profile group, each built from the current CoreSettings. The child
 * list is built lazily when TreeViewItems is read, and only while the list is empty. Assigning
 * Settings empties the list and announces that TreeViewItems changed, so the next read rebuilds
 * every group from the new settings.
 */
#nullable disable

using System.Linq;

using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProfilesViewModels
{
    public sealed class ProfilesCollectionViewModel : TreeViewItemViewModel
    {
        #region Private Fields

        /// <summary>
        /// The source for every group. The getter reads it both through Settings and through
        /// _settings, which are the same field.
        /// </summary>
        private CoreSettings _settings;

        /// <summary>
        /// Created on the first read of TreeViewItems, so it may be null until then.
        /// </summary>
        private RadObservableCollection<BaseProfilesViewModel> _treeViewItems;

        #endregion

        #region Constructors and Destructor

        public ProfilesCollectionViewModel ()
        {
            // Display name of this node in the tree.
            Name = "Profiles";
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Created once, eagerly. The public constructor still allows other instances, each with
        /// its own settings and items.
        /// </summary>
        public static ProfilesCollectionViewModel Instance { get; } = new ProfilesCollectionViewModel();

        #endregion

        #region Properties

        public CoreSettings Settings
        {
            get
            {
                return _settings ;
            }

            set
            {
                _settings = value;
                // The null check covers an assignment made before TreeViewItems is first read.
                // Emptying the list is what makes the getter rebuild; without it, groups built
                // from the previous settings would keep being returned.
                _treeViewItems?.Clear();
                // Raised even when the list was null, so bindings read the property again and the
                // rebuild runs.
                OnPropertyChanged("TreeViewItems");
            }
        }

        public RadObservableCollection<BaseProfilesViewModel> TreeViewItems
        {
            get
            {
                if (_treeViewItems == null)
                {
                    _treeViewItems = [];
                }

                // The list is rebuilt only when empty, so repeated reads return the same group
                // objects. While Settings is null the list stays empty, and every read enters this
                // branch again.
                if (!_treeViewItems.Any())
                {
                    // Notifications are held while the groups are added, so bindings are not
                    // updated once for each Add.
                    _treeViewItems .SuspendNotifications ();
                    _treeViewItems.Clear();
                    if (Settings != null)
                    {
                        // Thirty groups are added, and the order of these calls is the order of
                        // the items in the list. Each group gets the same settings object plus its
                        // own group value, and a new group needs its own Add line.
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Annotations));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Agents));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Archiving));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Classification));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Completion));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Compression));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Condition));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Conversion));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.DupRemoval));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Mip));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Export));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Extraction));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.FileInsertion));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.ImageCleanup));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Import));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Inventory));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Merging));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Notifications));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Packaging));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.PdfTagging));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Recognition));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Redaction));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Removal));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Routing));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Scripting));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Separation));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Sorting));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Stuf));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.Validation));
                        _treeViewItems.Add(new BaseProfilesViewModel(_settings, BaseProfilesViewModel.ProfileGroups.ZoneRemoval));
                    }
                     // Resumed whether or not any group was added, so suspend and resume stay
                     // paired on every path through this branch.
                     _treeViewItems .ResumeNotifications ();
                }
                return _treeViewItems;
            }
        }

        #endregion
    }
}
