/*
 * Edits the XML trigger settings of a file import account. Each property reads and writes the
 * account's trigger as a TriggerFileXml and then raises change notification, and the node is named
 * after TriggerTypes.TriggerXml. A browse command opens a file dialog for .xsl files and stores
 * the chosen path through XslFileName.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;
using System.IO;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.FileConnection
{
    public class TriggerFileXmlViewModel : FileImportTypeViewModel
    {
        public TriggerFileXmlViewModel(BaseAccountSettings account, TreeViewItemViewModel parent)
            : base(account, parent)
        {
            // Name reads this field, so the node shows TriggerXml once the constructor has run.
            importType = TriggerTypes.TriggerXml;
        }

        /// <summary>
        /// The cast throws unless Account.Trigger is a TriggerFileXml, and every property below
        /// goes through it.
        /// </summary>
        public TriggerFileXml TriggerContent => (TriggerFileXml)Account.Trigger;
        public string TriggerFilePattern
        {
            get => TriggerContent.TriggerFilePattern;
            set { TriggerContent.TriggerFilePattern = value; OnPropertyChanged("TriggerFilePattern"); }
        }
        public bool IncludeAllInFolder
        {
            get => TriggerContent.IncludeAllInFolder;
            set { TriggerContent.IncludeAllInFolder = value; OnPropertyChanged("IncludeAllInFolder"); }
        }
        public bool IncludeTriggerFile
        {
            get => TriggerContent.IncludeTriggerFile;
            set { TriggerContent.IncludeTriggerFile = value; OnPropertyChanged("IncludeTriggerFile"); }
        }
        public string XslFileName
        {
            get => TriggerContent.XslFileName;
            set { TriggerContent.XslFileName = value; OnPropertyChanged("XslFileName"); }
        }
        public string XPathErrorAttribute
        {
            get => TriggerContent.XPathErrorAttribute;
            set { TriggerContent.XPathErrorAttribute = value; OnPropertyChanged("XPathErrorAttribute"); }
        }
        public string XPathProcessIdAttribute
        {
            get => TriggerContent.XPathProcessIdAttribute;
            set { TriggerContent.XPathProcessIdAttribute = value; OnPropertyChanged("XPathProcessIdAttribute"); }
        }

        private DelegateCommand _browseXslCommand;
        public DelegateCommand BrowseXslCommand
        {
            get
            {
                // The command is created on first read and then reused, so every binding gets the
                // same instance. It can always execute.
                if (_browseXslCommand is null)
                    _browseXslCommand = new DelegateCommand(p => BrowseXsl(), p => true);

                return _browseXslCommand;
            }
        }
        private void BrowseXsl()
        {
            // The filter pairs a label with the *.xsl pattern, and .xsl is the default extension.
            var browseFolder = new BrowseHandler
            {
                DefaultExtension = ".xsl",
                DefaultFilter = "Xml Transformation file (.xsl)|*.xsl"
            };

            // A bare file name has an empty directory part, so the dialog then opens at its
            // default location.
            if (!string.IsNullOrWhiteSpace(XslFileName) && Directory.Exists(Path.GetDirectoryName(XslFileName)))
            {
                // For example, "C:\Xsl\map.xsl" opens the dialog in "C:\Xsl".
                browseFolder.InitialDirectory = Path.GetDirectoryName(XslFileName);
            }

            if (browseFolder.OpenFileDialog())
            {
                // Assigning through the property rather than the trigger also raises the
                // XslFileName notification. A cancelled dialog leaves the value unchanged.
                XslFileName = browseFolder.SelectedLocation;
            }
        }
    }
}
