/*
 * Binds the XML export options to the view by reading and writing the ExportTypeSettingsXml held
 * by the base class, and offers a command that picks an .xsl file for XslFileName.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Activities.ExportGeneral.Structures;
using System;
using System.IO;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels
{
	public class XmlGeneralSettingsViewModel : BaseGeneralSettingsViewModel
	{



		public XmlGeneralSettingsViewModel(ExportTypeSettingsXml settings, TreeViewItemViewModel parent) : base(settings, parent)
		{
		}


		public ExportTypeSettingsXml Settings
		{
			// Null when the base holds settings of another type, and the two properties below then
			// throw.
			get { return BaseSettings as ExportTypeSettingsXml; }
			set { BaseSettings = value; }
		}

		public bool IsXslEnabled
		{
			get { return Settings.IsXslEnabled; }
			set { Settings.IsXslEnabled = value; OnPropertyChanged(nameof(IsXslEnabled)); }
		}


		public string XslFileName
		{
			get { return Settings.XslFileName; }
			set { Settings.XslFileName = value; OnPropertyChanged(nameof(XslFileName)); }
		}

		#region COMMANDS


		#region BrowseXslCommand

		private DelegateCommand _browseXslCommand;
		public DelegateCommand BrowseXslCommand
		{
			get
			{
				if (_browseXslCommand == null)
				{
					_browseXslCommand = new DelegateCommand(p => BrowseXsl(), p => true);
				}
				return _browseXslCommand;
			}
		}

		private void BrowseXsl()
		{
			var bh = new BrowseHandler()
			{
				DefaultExtension = ".xsl",
				DefaultFilter = "Xml Transformation file (.xsl)|*.xsl",
			};

			// The dialog opens in the folder of the current XSL file only when that folder exists;
			// for a bare name such as "a.xsl" the directory part is empty, Directory.Exists
			// returns false and the default start location is used.
			if (!String.IsNullOrWhiteSpace(XslFileName) && Directory.Exists(Path.GetDirectoryName(XslFileName)))
			{
				bh.InitialDirectory = Path.GetDirectoryName(XslFileName);
			}

			// XslFileName changes only when a file is chosen; cancelling keeps the old path.
			if (bh.OpenFileDialog())
			{
				XslFileName = bh.SelectedLocation;
			}

		}

		#endregion



		#endregion

	}

}
