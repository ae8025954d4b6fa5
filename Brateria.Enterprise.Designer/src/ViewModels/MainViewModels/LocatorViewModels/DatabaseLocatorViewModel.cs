/*
 * View model behind a database locator in the designer: it keeps the locator's field list in step
 * with the selected database's columns, exposes the locator's settings to bindings, and runs the
 * locator against test documents. The constructor and the Database setter rebuild the Fields
 * view-model list from DatabaseLocator.Fields, so the two lists must change together. A
 * single-file test fills DataList through UpdateResultsGrid with one row per result. A
 * multi-document run builds a wider table with one row per document and replaces
 * DatabaseLocator.Results with one entry per document. ProcessResultsFile and ShowFieldsFound read
 * or rewrite that multi-document table by counting columns back from its end.
 */
using System.Data;
using System.Diagnostics;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Common = Brateria.Enterprise.Common;
using Gui = Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls.Diagrams;
using System.IO;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
	public class DatabaseLocatorViewModel : BaseLocatorViewModel
	{
		/// <summary>
		/// Created lazily by Fields; ProcessResultsFile indexes it directly, but only after reading
		/// Fields.Count, which creates it if needed.
		/// </summary>
		private RadObservableCollection<LocatorDatabaseFieldViewModel> _fields;

		public DatabaseLocatorViewModel(BaseLocator locator) : base(locator)
		{
			RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings", ProfilesCollection.OcrSettingsProfiles, (Locator as DatabaseLocator).OcrSettings,
							typeof(OcrSettingsViewModel), Locator, this);

			LocatorFilterVm = new LocatorFilterViewModel(locator);

			// The sort order matters because the field list is rebuilt below to follow
			// SelectedColumns.
			DatabaseLocator.Database?.SelectedColumns.Sort();
			var str = new System.Text.StringBuilder();
			foreach (var f in DatabaseLocator.Fields)
			{
				// Quotes are stripped from field names and case is ignored, so a field named
				// "Name" in quotes matches a column called name.
				if (DatabaseLocator.Database != null && !DatabaseLocator.Database.SelectedColumns.Any(p => p.Equals(f.Name.Replace("\"", ""), StringComparison.InvariantCultureIgnoreCase)))
				{
					str.AppendLine(string.Format(Properties.Resources.DatabaseLocator_DatabaseFieldMissing, f.Name));
				}
			}
			// More columns than fields means at least one column has no field mapped to it.
			if (DatabaseLocator.Database?.SelectedColumns.Count > DatabaseLocator.Fields.Count)
			{
				str.AppendLine(Properties.Resources.DatabaseLocator_DatabaseFieldMappingMissing);
			}
			// The user is asked only when a mismatch was found; on confirmation GenerateFields
			// rebuilds the fields from the database.
			if (str.Length > 0 && Gui.MessageHandler.SendConfirm(Properties.Resources.DatabaseLocator_DatabaseFieldMismatch_Title, str.ToString()))
			{
				DatabaseLocator.GenerateFields();
			}

			// Reorders fields to follow SelectedColumns and drops any field without a matching
			// column, so missing fields are removed here even if the prompt was declined. A column
			// with no field is skipped, and a column repeated with different case adds the same
			// field twice.
			if (DatabaseLocator.Database != null)
			{
				var temp = new List<IDatabaseLocatorField>();
				foreach (var s in DatabaseLocator.Database.SelectedColumns)
				{
					var fm = DatabaseLocator.Fields.FirstOrDefault(p => p.Name.Replace("\"", "").Equals(s, StringComparison.InvariantCultureIgnoreCase));
					if (fm != null)
					{
						temp.Add(fm);
					}
				}
				DatabaseLocator.Fields = temp;
			}

			DatabaseLocator.Fields.ForEach(p => Fields.Add(new LocatorDatabaseFieldViewModel(p, this)));

			// Results from an earlier run are cleared, so the grid starts with headers only.
			DatabaseLocator.Results?.Clear();
			UpdateResultsGrid();
		}

		public DatabaseLocator DatabaseLocator => Locator as DatabaseLocator;

		public LocatorFilterViewModel LocatorFilterVm { get; set; }

		public ProfileStringSelectViewModel RecognitionSettingsVm { get; set; }

		public RadObservableCollection<LocatorDatabaseFieldViewModel> Fields => _fields ?? (_fields = new RadObservableCollection<LocatorDatabaseFieldViewModel>());

		public List<IDatabaseLocatorGroup> Groups => DatabaseLocator.Groups;

		public LocatorOcrTypes LocatorOcrType
		{
			get => DatabaseLocator.LocatorOcrType;
			set
			{
				if (DatabaseLocator.LocatorOcrType != value)
				{
					DatabaseLocator.LocatorOcrType = value;
					OnPropertyChanged(nameof(LocatorOcrType));
				}
			}
		}

		public string DynamicDatabaseFieldName 
		{ 
			get => DatabaseLocator.DynamicDatabaseFieldName; 
			set
			{
				if (DatabaseLocator.DynamicDatabaseFieldName != value)
				{
					DatabaseLocator.DynamicDatabaseFieldName = value;
					OnPropertyChanged(nameof(DynamicDatabaseFieldName));
				}
			} 
		}

		public int MaxResults
		{
			get => DatabaseLocator.MaxResults;
			set
			{
				if (DatabaseLocator.MaxResults != value)
				{
					DatabaseLocator.MaxResults = value;
					OnPropertyChanged(nameof(MaxResults));
				}
			}
		}

		public BaseDataset Database
		{
			// Falls back to the "<None>" entry at DatabasesList index 0, so the selector always
			// has a value.
			get => DatabaseLocator.Database ?? DatabasesList.First();
			set
			{
				if (DatabaseLocator.Database == value)
				{
					return;
				}
				// The placeholder maps to no database; any other value is stored only as a
				// LocalDatabase, and the cast yields null for other dataset types.
				if (value.Name.Equals("<None>"))
				{
					DatabaseLocator.Database = null;
				}
				else
				{
					DatabaseLocator.Database = value as LocalDatabase;
				}
				// Changing the database discards the existing mappings and regenerates them, then
				// rebuilds the view models so Fields mirrors the new list.
				DatabaseLocator.Fields.Clear();
				DatabaseLocator.GenerateFields();
				OnPropertyChanged(nameof(Database));
				Fields.Clear();
				DatabaseLocator.Fields.ForEach(p => Fields.Add(new LocatorDatabaseFieldViewModel(p, this)));
			}
		}

		private List<BaseDataset> _databasesList;

		public List<BaseDataset> DatabasesList
		{
			get
			{
				// Built once and cached, so databases added to DatabasesCollection later do not
				// appear; the placeholder always sits at index 0.
				if (_databasesList == null)
				{
					_databasesList = DatabasesCollection.LocalDatabases.ToList();
					_databasesList.Insert(0, new LocalDatabase { Name = "<None>" });
				}
				return _databasesList;
			}
		}

		private DelegateCommand _showFieldsFoundCommand;
		public DelegateCommand ShowFieldsFoundCommand => _showFieldsFoundCommand ??= new
						 DelegateCommand(p => ShowFieldsFound(), p => true);

		protected override void Dispose(bool disposing)
		{
			if (!disposing) 
				return;
			base.Dispose(true);
			// Unloads every local database, not only the one this locator uses.
			DatabasesCollection.LocalDatabases.ForEach(p =>
			{
				((BaseDataset)(p as LocalDatabase)).UnloadDatabase();
			});
		}

		private DataView _dataList;

		public DataView DataList
		{
			get => _dataList;
			set
			{
				_dataList = value;
				OnPropertyChanged(nameof(DataList));
			}
		}

		protected override void ProcessTestFile()
		{
			// A fresh source is created for each run; ActionCancel closes over the field, so it
			// cancels whichever source cts holds when it is invoked.
			cts = new CancellationTokenSource();
			ActionCancel = () =>
			{
				cts.Cancel();
			};

			IsTestMulti = false;
			OnPropertyChanged(nameof(ResultsFileVisibility));

			try
			{
				var iprogress = new ConsoleProgress<Common.Structures.ProgressMessage>((data) =>
				{
					SendMessage(data);
				});

				// OCR results are loaded, or reused when UseExistingRecogFiles is set, and
				// attached to the document's first media.
				var ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

				var sw = new Stopwatch();
				var file = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName)
				{
					Media = { [0] = { OcrResults = ocrResults } }
				};

				InitializeProgressWindow(true, "Executing locator ...");
				// All validation errors are joined into one exception, so the general catch below
				// shows them in a single popup.
				var validationErrors = Locator.Validate();
				if (validationErrors.Any())
				{
					throw new Exception(string.Join(Environment.NewLine, validationErrors.Select(p => p.ErrString)));
				}

				(Locator as DatabaseLocator).Database.DesignerLocatorTemp = Locator;
				(Locator as DatabaseLocator).Database.LoadDataListLocator();
				// The database gets the locator and loads its data before timing starts, so the
				// elapsed time covers Execute and closing the progress window. For example, 2500
				// ms is reported as 2.5 seconds.
				sw.Start();
				Locator.Execute(null, [file], 0, iprogress, cts.Token, false);
				progWindow.Dispatcher.Invoke(progWindow.Close);
				sw.Stop();
				OcrResultHandler.StoreOcrResults(file);

				UpdateResultsGrid();

				Gui.MessageHandler.SendPopupMessage(Properties.Resources.Message_TestCompleted_Title,
					string.Format(Properties.Resources.Message_TestCompleted,
							sw.ElapsedMilliseconds / 1000.0f));
			}
			catch (AggregateException ex)
			{
				progWindow?.Dispatcher.Invoke(progWindow.Close);
				// A cancellation wrapped in an AggregateException is reported like a direct
				// cancel; otherwise only the first inner exception's message is shown.
				if (ex.InnerExceptions.Any(p => p is OperationCanceledException))
				{
					Gui.MessageHandler.SendMessage("Task cancelled");
				}
				else
				{
					Gui.MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, ex.InnerException.Message);
				}
			}
			catch (OperationCanceledException)
			{
				progWindow?.Dispatcher.Invoke(progWindow.Close);
				Gui.MessageHandler.SendMessage("Task cancelled");
			}
			catch (Exception ex)
			{
				progWindow?.Dispatcher.Invoke(progWindow.Close);
				Gui.MessageHandler.SendPopupError(Properties.Resources.Message_Error_ProcessingFile_Title, ex.Message);
			}
			finally
			{
				cts.Dispose();
				IsBusy = false;
			}
			// After the popup or error, the first application window is activated again.
			System.Windows.Application.Current.Windows[0].Activate();
		}

		protected override string ProcessLocatorMulti(IProgress<Common.Structures.ProgressMessage> progress)
		{
			// No new source is created here, so cancelling acts on whatever cts already holds. The
			// method always returns null.
			ActionCancel = () =>
			{
				cts.Cancel();
			};

			progWindow.ActionCancel = ActionCancel;

			IsTestMulti = true;
			OnPropertyChanged(nameof(ResultsFileVisibility));
			if (DatabaseLocator.Fields?.Any() == true)
			{
				// Multi-document layout: with 3 fields the 10 columns are Filename, Confidence,
				// three fields, CEDirectory, IsMatching, IsFound, IsFoundMatch, IndexOrg. The code
				// below addresses the last five by offset from Count (Count-5 down to Count-1).
				var dt = new DataTable();
				dt.Columns.Add(new DataColumn("Filename"));
				dt.Columns.Add(new DataColumn("Confidence"));
				DatabaseLocator.Fields.ForEach(p => dt.Columns.Add(new DataColumn(p.Name)));
				dt.Columns.Add(new DataColumn("CEDirectory"));
				dt.Columns.Add(new DataColumn("IsMatching"));
				dt.Columns.Add(new DataColumn("IsFound"));
				dt.Columns.Add(new DataColumn("IsFoundMatch"));
				dt.Columns.Add(new DataColumn("IndexOrg"));

				// Only test documents selected in the list are processed.
				var testDocs = TestDocumentsViewModel.Instance.Documents.Where(p => p.IsSelected).ToList();
				var row = 0;
				var results = new List<LocalDbData>();

				var totalFiles = testDocs.Count();

				foreach (var testDoc in testDocs)
				{
					row++;
					progWindow.UpdateProgress(string.Format(Properties.Resources.LocatorView_ProcessingDocument, row, totalFiles, testDoc.Name), row, totalFiles);

					var ocrResults = OcrResultHandler.LoadOcrResults(testDoc.FullName, UseExistingRecogFiles);

					var file = new WorkflowDocument(Path.GetFileName(testDoc.FullName), testDoc.FullName)
					{
						Media = { [0] = { OcrResults = ocrResults } }
					};
					// Each document runs on its own, and the first entry in Results after the run
					// is taken as that document's result.
					Locator.Execute(null, [file], 0, progress, cts.Token, false);
					OcrResultHandler.StoreOcrResults(file);

					var locatorResults = (Locator as DatabaseLocator).Results?.FirstOrDefault();
					var newRow = dt.NewRow();
					newRow[0] = testDoc.Name;
					// IsMatching starts false; ProcessResultsFile sets it to true for rows found
					// in the results file.
					newRow[dt.Columns.Count - 4] = false;
					if (locatorResults != null)
					{
						newRow[1] = locatorResults.Confidence;
						for (var i = 0; i < locatorResults.Fields.Count; i++)
						{
							// This grid shows each field's Key, while the single-file grid shows
							// ResultValue.
							newRow[i + 2] = locatorResults.Fields[i].Key;
						}
						newRow[dt.Columns.Count - 3] = string.Join(";", locatorResults.Fields.Select(p => p.IsFound ? "1" : "0"));
					}
					else
					{
						// With no result, every field is marked not found, for example "0;0;0" for
						// three fields.
						newRow[dt.Columns.Count - 3] = string.Join(";", (Locator as DatabaseLocator).Fields.Select(p => "0"));
					}
					newRow[dt.Columns.Count - 5] = Path.GetDirectoryName(testDoc.FullName);
					// Zero-based document position, which is also that document's index in the
					// Results list assigned after the loop.
					newRow[dt.Columns.Count - 1] = row - 1;
					dt.Rows.Add(newRow);

					// A copy is kept because the next Execute refills Results.
					results.Add(ObjectCopier.Clone(locatorResults));
				}

				(Locator as DatabaseLocator).Results = results;

				DatabasesCollection.LocalDatabases.ForEach(p =>
				{
					((BaseDataset)(p as LocalDatabase)).UnloadDatabase();
				});

				DataList = dt.DefaultView;
			}
			else
			{
				DataList = null;
			}

			return null;
		}

		public void UpdateResultsGrid()
		{
			// Single-run layout: with 2 fields the 5 columns are Confidence, two fields, IsFound,
			// IndexOrg. Only the first 100 results are shown.
			if (DatabaseLocator.Fields?.Any() == true)
			{
				var dt = new DataTable();
				dt.Columns.Add(new DataColumn("Confidence"));
				DatabaseLocator.Fields.ForEach(p => dt.Columns.Add(new DataColumn(p.Name)));
				dt.Columns.Add(new DataColumn("IsFound"));
				dt.Columns.Add(new DataColumn("IndexOrg"));

				if(DatabaseLocator.Results != null)
				{
					for (var i = 0; i< Math.Min(100, DatabaseLocator.Results.Count); i++)
					{
						var row = dt.NewRow();
						row[0] = DatabaseLocator.Results[i].Confidence;
						row[dt.Columns.Count - 2] = string.Join(";", DatabaseLocator.Results[i].Fields.Select(p => p.IsFound ? "1" : "0"));
						row[dt.Columns.Count - 1] = i;
						for (var j = 0; j< DatabaseLocator.Results[i].Fields.Count; j++)
						{
							row[j + 1] = DatabaseLocator.Results[i].Fields[j].ResultValue;
						}
						dt.Rows.Add(row);
					}
				}

				DataList = dt.DefaultView;
			}
			else
			{
				DataList = null;
			}
		}
		private void ShowFieldsFound()
		{
			// Count-4 is IsMatching only in the multi-document layout; in the single-run layout
			// that offset falls on another column.
			if (!IsTestMulti)
			{
				return;
			}
			foreach (DataRow r in DataList.Table.Rows)
			{
				r[DataList.Table.Columns.Count - 4] = false;
			}
		}

		protected override void ProcessResultsFile()
		{
			try
			{
				var fieldsFound = 0;
				var fieldsNotFound = 0;
				// Expects semicolon-separated lines with a header row whose column names match the
				// field names, ignoring case.
				var rows = File.ReadAllLines(ResultsFileName);
				var indexes = new int[Fields.Count];
				var headers = rows[0].Split(';').ToList();
				for (var i = 0; i < Fields.Count; i++)
				{
					// FindIndex gives -1 when a field has no header column, and that field is
					// later scored "0".
					var index = headers.FindIndex(p => p.Equals(_fields[i].Name, StringComparison.InvariantCultureIgnoreCase));
					indexes[i] = index;
				}
				foreach (DataRow row in DataList.Table.Rows)
				{
					// row[0] holds the filename, compared with the file's first column ignoring
					// case; the first matching line wins.
					var resultRow = rows.FirstOrDefault(p => p.Split(';')[0].Equals(row[0].ToString(), StringComparison.InvariantCultureIgnoreCase));
					if (resultRow != null)
					{
						var fields = resultRow.Split(';');
						var isFoundMatch = "";
						for (var i = 0; i < indexes.Length; i++)
						{
							// Scores per field: "0" for an absent column or a blank value, "-1"
							// when the value differs from the grid's field column, "1" when equal.
							// With three fields this gives, for example, "1;-1;0".
							if (indexes[i] == -1 || String.IsNullOrWhiteSpace(fields[indexes[i]]))
							{
								isFoundMatch += i == 0 ? "0" : ";0";
							}
							else if (!fields[indexes[i]].Equals(row[i + 2].ToString(), StringComparison.InvariantCultureIgnoreCase))
							{
								isFoundMatch += i == 0 ? "-1" : ";-1";
							}
							else
							{
								isFoundMatch += i == 0 ? "1" : ";1";
							}
						}
						row[DataList.Table.Columns.Count - 4] = true;
						row[DataList.Table.Columns.Count - 2] = isFoundMatch;
						// A row counts as found unless some field mismatches, so blank or absent
						// values do not count against it.
						if (!isFoundMatch.Contains("-1"))
						{
							fieldsFound++;
						}
					}
					else
					{
						fieldsNotFound++;
					}
				}
				// Mismatched rows are the total minus found minus not in the file; for example, 10
				// rows, 6 found and 1 missing gives 3.
				Gui.MessageHandler.SendPopupMessage(Properties.Resources.Message_LocatorResults_Title, rows != null ? string.Format(Properties.Resources.Message_LocatorResults, DataList.Table.Rows.Count, fieldsFound, DataList.Table.Rows.Count - fieldsFound - fieldsNotFound, fieldsNotFound) : null);
			}
			catch (Exception ex)
			{
				// Any failure, such as an absent or empty file or a line with too few columns,
				// ends the check and is shown as an error popup.
				Gui.MessageHandler.SendPopupError("Error checking results file", ex.Message);
			}
		}
	}
}
