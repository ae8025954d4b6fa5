/*
 * Backs a tree node where the user picks an export destination. It holds the import helper and the
 * export settings passed to the constructor, a destination list created on first read, and the
 * chosen item, and it offers browse and search commands. Both commands are built on first read and
 * can always execute. They call the virtual BrowseDestination and SearchTree, whose bodies here
 * are empty, so a subclass supplies the work. The site URL is not stored here but read and written
 * through BaseSettings.IDestination.
 */
using System;
using System.Windows.Controls;
using Brateria.Enterprise.Common.Interfaces;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels
{
    public class BaseDestinationBrowseViewModel : TreeViewItemViewModel
    {
        private IImportHelper helper;
        private string header;
        private RadObservableCollection<BaseDestinationBrowseItemViewModel> destinationTreeViewItems;
        private BaseDestinationBrowseItemViewModel selectedDestination;
        private readonly IExportSettings baseSettings;
        private DelegateCommand browseDestinationCommand;
        private DelegateCommand searchTreeCommand;
        public string searchText;

        public virtual bool IsReadOnly { get; set; } = true;

        public BaseDestinationBrowseViewModel(IExportSettings settings, TreeViewItemViewModel parent, IImportHelper helper)
            : base(parent, false, "")
        {
            this.helper = helper;
            // Nothing replaces the settings reference after construction. DestinationSiteUrl
            // writes into this same object, so URL edits land in the caller's settings.
            this.baseSettings = settings;
        }

        public IImportHelper Helper
        {
            get
            {
                return helper;
            }

            set
            {
                helper = value;
            }
        }

        public string Header
        {
            get
            {
                return header;
            }

            set
            {
                header = value;
                OnPropertyChanged("Header");
            }
        }

        public RadObservableCollection<BaseDestinationBrowseItemViewModel> DestinationTreeViewItems
        {
            get
            {
                // Created on first read and never replaced, because there is no setter, so every
                // binding shares one collection instance.
                if (destinationTreeViewItems == null)
                {
                    destinationTreeViewItems = new RadObservableCollection<BaseDestinationBrowseItemViewModel>();
                }

                return destinationTreeViewItems;
            }
        }

        public BaseDestinationBrowseItemViewModel SelectedDestination
        {
            get
            {
                return selectedDestination;
            }

            set
            {
                selectedDestination = value;
                OnPropertyChanged("SelectedDestination");
                // CanSave is raised too because an override may derive it from the selection; the
                // base version is the constant true.
                OnPropertyChanged("CanSave");
            }
        }

        public IExportSettings BaseSettings
        {
            get
            {
                return baseSettings;
            }
        }
        public DelegateCommand BrowseDestinationCommand
        {
            get
            {
                // Built once and cached so every binding gets the same command instance, and its
                // predicate allows execution at all times.
                if (browseDestinationCommand == null)
                {
                    browseDestinationCommand = new DelegateCommand(
                        new Action<object>(p =>
                        {
                            BrowseDestination();
                        }),
                        new Predicate<object>(p =>
                        {
                            return true;
                        }));
                }

                return browseDestinationCommand;
            }
        }

        public DelegateCommand SearchTreeCommand
        {
            get
            {
                if (searchTreeCommand == null)
                {
                    searchTreeCommand = new DelegateCommand(
                        new Action<object>(p =>
                        {
                            SearchTree();
                        }),
                        new Predicate<object>(p =>
                        {
                            return true;
                        }));
                }

                return searchTreeCommand;
            }
        }

        public string DestinationSiteUrl
        {
            get
            {
                // Requires BaseSettings.IDestination to be non-null. No copy is kept here, so the
                // getter reflects the settings object at each read.
                return BaseSettings.IDestination.SiteUrl;
            }

            set
            {
                BaseSettings.IDestination.SiteUrl = value;
                OnPropertyChanged("DestinationSiteUrl");
            }
        }

        public string SearchText
        {
            get
            {
                return searchText;
            }

            set
            {
                this.searchText = value;
                OnPropertyChanged("SearchText");
            }
        }

        public virtual bool CanSave => true;

        /// <summary>
        /// Overridable hook for the search command. Being async void, it is started by the command
        /// without being awaited.
        /// </summary>
        public virtual async void SearchTree()
        {
        }

        public virtual async void BrowseDestination()
        {
        }
    }
}
