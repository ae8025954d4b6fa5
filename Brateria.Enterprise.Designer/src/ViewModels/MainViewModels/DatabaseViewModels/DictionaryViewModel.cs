/*
 * Editor view model for a dictionary dataset. Its flag and type properties write through to the
 * Dictionary obtained by casting the base Database, raising change notifications only on real
 * changes. Browse picks the dictionary's text file and stores its path as the connection string.
 */
using System.Collections.Generic;
using System.IO;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public class DictionaryViewModel : BaseDatasetViewModel
    {
        public DictionaryViewModel(BaseDataset database, bool loadNoConnect) : base(database)
        {
        }

        /// <summary>
        /// Cast of the base Database; null when that dataset is not a Dictionary.
        /// </summary>
        public Dictionary Dictionary
        {
            get { return Database as Dictionary; }
        }

        public bool IsFuzzySearch
        {
            get { return Dictionary.IsFuzzySearch; }
            set
            {
                if (Dictionary.IsFuzzySearch != value)
                {
                    Dictionary.IsFuzzySearch = value;
                    OnPropertyChanged("IsFuzzySearch");
                }
            }
        }

        public bool IsReplaceValues
        {
            get { return Dictionary.IsReplaceValues; }
            set
            {
                if (Dictionary.IsReplaceValues != value)
                {
                    Dictionary.IsReplaceValues = value;
                    OnPropertyChanged("IsReplaceValues");
                }
            }
        }

        public Dictionary.DictionaryTypes DictionaryType
        {
            get { return Dictionary.DictionaryType; }
            set
            {
                if (Dictionary.DictionaryType != value)
                {
                    Dictionary.DictionaryType = value;
                    OnPropertyChanged("DictionaryType");
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> DictionaryTypesList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<Dictionary.DictionaryTypes>(); }
        }

        protected override void Browse()
        {
            var browseHandler = new BrowseHandler { DefaultExtension = ".*", DefaultFilter = "Text Files (.txt)|*.txt" };
            // The stored path may be relative, so it is first resolved against the loaded
            // configuration.
            var existingPath = ProjectsCollection.ParseRelativePath(ConnectionString, Global.LoadedConfigId);

            // The file dialog starts in the current file's folder only when that folder still
            // exists; otherwise the dialog's own default location applies.
            if (!string.IsNullOrWhiteSpace(existingPath) && Directory.Exists(Path.GetDirectoryName(existingPath)))
            {
                browseHandler.InitialDirectory = Path.GetDirectoryName(existingPath);
            }

            if (browseHandler.OpenFileDialog())
            {
                // The chosen path becomes the dictionary's connection string.
                ConnectionString = browseHandler.SelectedLocation;
            }
        }
    }
}
