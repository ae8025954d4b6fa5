/*
 * Edits a general export profile in the designer. The selected profile is read as ExportSettings,
 * and each bound property reads and writes that object directly, then raises a change notification
 * for the view. The chosen export format decides which format-specific child view model, text or
 * XML, is shown, and each change of format rebuilds that child. A field-mappings child edits the
 * links of the document content type. The sample command runs the exporter on a background thread
 * over one test document built from those links and gathers the outcome and any reported errors in
 * TestResult.
 */
using Microsoft.Win32;
using Brateria.Enterprise.Activities.ExportGeneral;
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Activities.ExportGeneral.Structures;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;
using static Brateria.Enterprise.Activities.ExportGeneral.Settings.ExportSettings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels
{
	public class GeneralSettingsViewModel : SettingsProfileViewModel
	{


		string _testResult;
		GeneralFieldMappingsViewModel _generalFieldMappingsVM;

		BaseGeneralSettingsViewModel _selectedGeneralSettingsVM;

		public GeneralSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
		{
			try
			{
				// If the profile is not ExportSettings, Settings is null and this line throws; the
				// catch reports the message instead of failing construction, which leaves the
				// children unset.
				_generalFieldMappingsVM = new GeneralFieldMappingsViewModel(Settings.DocumentContentType, this);

				// Assigning through the property rather than a field runs RefreshExportFormat, so
				// the format child exists as soon as construction ends.
				ExportFormat = Settings.GeneralExportType;

				OnPropertyChanged(nameof(GeneralFieldMappingsVM));
			}
			catch (Exception e)
			{
				MessageHandler.SendError(e.Message);
			}
		}


		
		public ExportSettings Settings 
		{
			// Null when the selected profile is another settings type; every pass-through property
			// below then throws on access.
			get { return SelectedProfile as ExportSettings; }
		}

		public GeneralFieldMappingsViewModel GeneralFieldMappingsVM
		{
			get
			{
				return _generalFieldMappingsVM;
			}
			set
			{
				_generalFieldMappingsVM = value;
				OnPropertyChanged(nameof(GeneralFieldMappingsVM));
			}
		}

		public BaseGeneralSettingsViewModel SelectedGeneralSettingsVM
		{
			get
			{
				return _selectedGeneralSettingsVM;
			}
			set
			{
				_selectedGeneralSettingsVM = value;
				OnPropertyChanged(nameof(SelectedGeneralSettingsVM));
			}
		}


		public string ExportFolder
		{
			get { return Settings.ExportFolder; }
			set { Settings.ExportFolder = value; OnPropertyChanged(nameof(ExportFolder)); }
		}


		public string ExportFileName
		{
			get { return Settings.ExportFileName; }
			set { Settings.ExportFileName = value;  OnPropertyChanged(nameof(ExportFileName)); }
		}



		public bool IsOverwrite
		{
			get { return Settings.IsOverwrite; }
			set { Settings.IsOverwrite = value;  OnPropertyChanged(nameof(IsOverwrite)); }
		}


		public bool ParseValuesAsText
		{
			get { return Settings.ParseValuesAsText; }
			set { Settings.ParseValuesAsText = value;  OnPropertyChanged(nameof(ParseValuesAsText)); }
		}


		public bool IsRequireFolderExists
		{
			get { return Settings.IsRequireFolderExists; }
			set { Settings.IsRequireFolderExists = value;  OnPropertyChanged(nameof(IsRequireFolderExists)); }
		}


		public string FileEncoding
		{
			get { return Settings.FileEncoding; }
			set { Settings.FileEncoding = value;  OnPropertyChanged(nameof(FileEncoding)); }
		}

		public List<string> FileEncodingList
		{
			get
			{
				// Rebuilt on every read from the encodings that .NET knows about, sorted by
				// display name.
				return Encoding.GetEncodings().OrderBy(p => p.DisplayName).Select(p => p.DisplayName).ToList();
			}
		}

		public GeneralExportFormats ExportFormat
		{
			get { return Settings.GeneralExportType; }
			set
			{
				// The settings are written first because RefreshExportFormat reads the format back
				// through this property's getter.
				Settings.GeneralExportType = value;
				RefreshExportFormat();
				OnPropertyChanged(nameof(ExportFormat));
				OnPropertyChanged(nameof(ExportContentTypesList));
				OnPropertyChanged(nameof(ExportContentType));
			}
		}

		private void RefreshExportFormat()
		{
			// Text and Xml each get a new child built over Settings.ExportTypeSettings cast to the
			// matching type, which is null if the stored settings are of the other type; any other
			// format keeps the current child but raises its change notification again.
			switch (ExportFormat)
			{
				case GeneralExportFormats.TextFile:
					SelectedGeneralSettingsVM = new TextGeneralSettingsViewModel(Settings.ExportTypeSettings as ExportTypeSettingsText, this);
					break;
				case GeneralExportFormats.Xml:
					SelectedGeneralSettingsVM = new XmlGeneralSettingsViewModel(Settings.ExportTypeSettings as ExportTypeSettingsXml, this);
					break;
				default:
					SelectedGeneralSettingsVM = SelectedGeneralSettingsVM;
					break;
			}
		}


		protected override void UpdateSubElements()
		{
			// Rebuilding the format child here makes it follow Settings.ExportTypeSettings as it
			// currently stands.
			RefreshExportFormat();
		}


		public IEnumerable<KeyValuePair<string, string>> ExportFormatsList
		{
			get { return EnumHelper.GetAllValuesAndDescriptions<GeneralExportFormats>(); }
		}


		public ExportContentTypes ExportContentType
		{
			get { return Settings.ExportContentType; }
			set { Settings.ExportContentType = value;  OnPropertyChanged(nameof(ExportContentType)); }
		}


		public IEnumerable<KeyValuePair<string, string>> ExportContentTypesList
		{
			get { return EnumHelper.GetAllValuesAndDescriptions<ExportContentTypes>(); }
		}



		public ExportDestinations ExportDestination
		{
			get { return Settings.ExportDestination; }
			// The visibility of the file-system section depends on the destination, so it is
			// notified as well.
			set { Settings.ExportDestination = value;  OnPropertyChanged(nameof(ExportDestination)); OnPropertyChanged(nameof(ExportToFileSystemVisibility)); }
		}

		public IEnumerable<KeyValuePair<string, string>> ExportDestinationsList
		{
			get { return EnumHelper.GetAllValuesAndDescriptions<ExportDestinations>(); }
		}

		public Visibility ExportToFileSystemVisibility
		{
			get
			{
				// Visible only for the FileSystem destination; every other destination collapses
				// the section.
				return (ExportDestination == ExportDestinations.FileSystem) ? Visibility.Visible : Visibility.Collapsed;
			}
		}


		#region READONLYPROPERTIES

		public string TestResult
		{
			get { return _testResult; }
			set { _testResult = value; OnPropertyChanged(nameof(TestResult)); }
		}


		#endregion READONLYPROPERTIES


		#region COMMANDS



		#region BrowseXmlFolderCommand

		private DelegateCommand _browseFolderCommand;
		public DelegateCommand BrowseXmlFolderCommand
		{
			get
			{
				if (_browseFolderCommand == null)
				{
					_browseFolderCommand = new DelegateCommand(p => BrowseXmlFolder(), p => true);
				}
				return _browseFolderCommand;
			}
		}


		private void BrowseXmlFolder()
		{
			var bh = new BrowseHandler();

			// The dialog starts in the current folder only when that folder is set and exists on
			// disk; otherwise the handler's own start location is kept.
			if (!String.IsNullOrWhiteSpace(ExportFolder) && Directory.Exists(ExportFolder))
			{
				bh.InitialDirectory = ExportFolder;
			}

			// ExportFolder changes only when the dialog reports a selection; cancelling leaves it
			// as it was.
			if (bh.FolderBrowserDialog())
			{
				ExportFolder = bh.SelectedLocation;
			}

		}


		#endregion



		#region GenerateSampleCommand

		private DelegateCommand _generateSampleCommand;

		public DelegateCommand GenerateSampleCommand
		{
			get
			{
				if (_generateSampleCommand == null)
				{
					_generateSampleCommand = new DelegateCommand(p => GenerateSample(), p => true);
				}
				return _generateSampleCommand;
			}
		}


		async private void GenerateSample()
		{
			try
			{
				// A new token source is created for each run and disposed in finally; its token
				// goes both to the exporter and to Task.Run.
				cts = new System.Threading.CancellationTokenSource();
				IsBusy = true;

				MessageHandler.SendMessage(Resources.Message_Sharepoint_Connecting);
				TestResult = "";

				// Progress reports from the exporter are routed to SendMessage, which appends
				// errors to TestResult.
				var progress = new ConsoleProgress<ProgressMessage>(data => SendMessage(data));

				await Task.Run(() =>
				{
					var xmlExporter = new GeneralExporter(progress, 0, cts.Token);

					var batch = new GeneralBatchStruct();


					// The sample batch holds exactly one document, and its content type carries a
					// snapshot of the current mapping links, so the test uses the links as they
					// are now in the mappings view.
					var doc = new GeneralDocStruct(new WorkflowDocument("myorgname", "mystoredfullname"))
					{
						DocumentContentType = new CeContentType
						{
							FieldLinks = GeneralFieldMappingsVM.FieldLinks.ToList().Select(p => p.Link).ToList(),
						}
					};
					batch.StatsExportDocs.Add(doc);

					// A non-empty result replaces TestResult; an empty or null result leaves
					// whatever SendMessage appended.
					var result = xmlExporter.ImportTestBatch(batch, Settings);
					if (!String.IsNullOrEmpty(result))
					{
						TestResult = result;
					};

				}, cts.Token);
			}
			catch (OperationCanceledException)
			{
				// Cancellation is reported as a plain message rather than as an error.
				MessageHandler.SendMessage($"Task cancelled");
			}
			catch (Exception e)
			{
				IsBusy = false;
				MessageHandler.SendError($"Generating sample output file failed" + Environment.NewLine + e.Message);
			}
			finally
			{
				//Dispose of the CancellationTokenSource.
				cts.Dispose();
				// IsBusy is cleared on every exit path, including cancellation and failure.
				IsBusy = false;
			}
		}
		#endregion


		#endregion

		public override void ComposeContextMenu()
		{
			base.ComposeContextMenuFields(false, true, false, false);
		}

		protected override void SendMessage(ProgressMessage message)
		{
			// Only Error messages are shown; each one appends the exception message, a blank line
			// and the inner exception, so several errors build up in one test result.
			switch (message.Type)
			{
				case ProgressTypes.Error:
					TestResult += message.Exception.Message + Environment.NewLine + Environment.NewLine + "Inner Exception: " + message.Exception.InnerException;

					break;
				default:
					break;
			}

		}

	}
}
