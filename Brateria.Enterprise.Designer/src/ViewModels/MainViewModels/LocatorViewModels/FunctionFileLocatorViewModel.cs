/*
 * Provides the designer view model for a function-file locator: it exposes the locator's typed
 * settings as change-notifying properties, runs the locator on one test file or on the selected
 * test documents, and compares the results with a semicolon-separated results file. Each property
 * setter writes straight through to the FunctionFileLocator held by the base class. A test run
 * loads OCR results, places them on a new WorkflowDocument, executes the locator and stores the
 * OCR results again. It then wraps the locator's results as LocatorFunctionFileResultViewModel
 * items in Results. The results-file methods read those items to build match lists, or append
 * their type and subtype to the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class FunctionFileLocatorViewModel : BaseLocatorViewModel
    {		
    	#region Private Fields
        /// <summary>
        /// Backing list for Results, created lazily on first read and afterwards only cleared and
        /// refilled, never replaced, so bound views keep the same instance.
        /// </summary>
        private RadObservableCollection<LocatorFunctionFileResultViewModel> _results;
        private ProfileStringSelectViewModel _recognitionSettingsVm;
        private DelegateCommand _browserFolderCommand;
        #endregion

    	#region Constructor
        public FunctionFileLocatorViewModel(BaseLocator locator) : base(locator)
        {
            // The cast expects the locator given to the base constructor to be a
            // FunctionFileLocator; otherwise `as` yields null and reading OcrSettings throws
            // during construction. The select view model receives the shared OCR settings profiles
            // and the locator's current selection.
            RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings", 
                                                                     ProfilesCollection.OcrSettingsProfiles,
                                                                     (Locator as FunctionFileLocator).OcrSettings,
                                                                     typeof(OcrSettingsViewModel),
                                                                     Locator,
                                                                     this);
        }
      	#endregion
      	
      	#region Public Properties
        /// <summary>
        /// Typed setting propery
        /// </summary>
        public FunctionFileLocator Settings => Locator as FunctionFileLocator;

        /// <summary>
        /// Like the other setting wrappers below, the setter compares first and raises
        /// PropertyChanged only when the stored value actually changes, so rebinding the same value
        /// causes no notification.
        /// </summary>
        public LocatorOcrTypes LocatorOcrType	{
			get {
				return Settings.LocatorOcrType;
			}
			set {
			    if (Settings.LocatorOcrType != value)
			    {
			        Settings.LocatorOcrType = value;
					OnPropertyChanged("LocatorOcrType");
				}
			}
		}

        /// <summary>
        /// Lazily created on first access, so callers can Clear or Add without a null check.
        /// </summary>
        public RadObservableCollection<LocatorFunctionFileResultViewModel> Results
        {
            get
            {
                if (_results == null)
                    _results = new RadObservableCollection<LocatorFunctionFileResultViewModel>();

                return _results;
            }
        }

        /// <summary>
        /// Constant, so the OCR option is always shown for this locator type.
        /// </summary>
        public Visibility PerformOcrVisibility => Visibility.Visible;

        #region Recognition

        /// <summary>
        /// Assigned once in the constructor and disposed together with this view model.
        /// </summary>
        public ProfileStringSelectViewModel RecognitionSettingsVm
        {
            get { return _recognitionSettingsVm; }
            set
            {
                if (_recognitionSettingsVm != value)
                {
                    _recognitionSettingsVm = value;
                    OnPropertyChanged("RecognitionSettingsVm");
                }
            }
        }

        #endregion

        /// <summary>
        /// Besides the locator setting, this flag decides whether ProcessResultsFile checks the
        /// third results-file column (subtype) and marks result items with HasSubType.
        /// </summary>
        public bool ContainsSubType
        {
            get { return Settings.ContainsSubType; }
            set
            {
                if (Settings.ContainsSubType != value)
                {
                    Settings.ContainsSubType = value;
                    OnPropertyChanged("ContainsSubType");
                }   
            }
        }

        public bool ContainsActionSet
        {
            get { return Settings.ContainsActionSet; }
            set
            {
                if (Settings.ContainsActionSet != value)
                {
                    Settings.ContainsActionSet = value;
                    OnPropertyChanged("ContainsActionSet");
                }
            }
        }

        public bool IsIgnoreSpaces
        {
            get { return Settings.IsIgnoreSpaces; }
            set
            {
                if (Settings.IsIgnoreSpaces != value)
                {
                    Settings.IsIgnoreSpaces = value;
                    OnPropertyChanged("IsIgnoreSpaces");
                }
            }
        }

        public bool IsCharSubstitution
        {
            get { return Settings.IsCharSubstitution; }
            set
            {
                if (Settings.IsCharSubstitution != value)
                {
                    Settings.IsCharSubstitution = value;
                    OnPropertyChanged("IsCharSubstitution");
                }
            }
        }

        public bool IsExtractLocations
        {
            get { return Settings.IsExtractLocations; }
            set
            {
                if (Settings.IsExtractLocations != value)
                {
                    Settings.IsExtractLocations = value;
                    OnPropertyChanged("IsExtractLocations");
                }
            }
        }

        public bool IsAllowMultipleMatches
        {
            get { return Settings.IsAllowMultipleMatches; }
            set
            {
                if (Settings.IsAllowMultipleMatches != value)
                {
                    Settings.IsAllowMultipleMatches = value;
                    OnPropertyChanged("IsAllowMultipleMatches");
                }
            }
        }

        /// <summary>
        /// The comparison is ordinal string inequality, so null and empty count as different values
        /// and raise a notification.
        /// </summary>
        public string IgnoreChars
        {
            get { return Settings.IgnoreChars; }
            set
            {
                if (Settings.IgnoreChars != value)
                {
                    Settings.IgnoreChars = value;
                    OnPropertyChanged("IgnoreChars");
                }
            }
        }

		/// <summary>
		/// Setting this from BrowseFolder updates the locator and the bound view at once.
		/// </summary>
		public string RootFolder
		{
			get { return Settings.RootFolder; }
			set
			{
			    if (Settings.RootFolder != value)
			    {
			        Settings.RootFolder = value;
					OnPropertyChanged("RootFolder");
				}
			}
		}

        /// <summary>
        /// Built once on first access; its can-execute predicate returns true, so the command is
        /// never disabled.
        /// </summary>
        public DelegateCommand BrowseFolderCommand
        {
            get
            {
                if (_browserFolderCommand == null)
                {
	                _browserFolderCommand = new DelegateCommand(p => BrowseFolder(),
																p => true);
                }

                return _browserFolderCommand;
            }
        }
        #endregion
        
		#region Private Methods

        /// <summary>
        /// The initial directory is set only when the current file's folder exists. For a bare file
        /// name GetDirectoryName returns an empty string, Directory.Exists then returns false, and
        /// the dialog opens in its default folder. ResultsFileName changes only if the user
        /// confirms.
        /// </summary>
        private void BrowseResultsFile()
        {
            var handler = new BrowseHandler
            {
                DefaultExtension = ".csv",
                DefaultFilter = "Csv Files (.csv)|*.csv",
            };
            //set inital folder to the one of the file name
            if (!string.IsNullOrWhiteSpace(ResultsFileName) && Directory.Exists(Path.GetDirectoryName(ResultsFileName)))
            {
                handler.InitialDirectory = Path.GetDirectoryName(ResultsFileName);
            }
            if (handler.OpenFileDialog())
            {
                ResultsFileName = handler.SelectedLocation;
            }
        }

        /// <summary>
        /// Same pattern as BrowseResultsFile but with a folder dialog; RootFolder keeps its old
        /// value when the dialog is cancelled.
        /// </summary>
        private void BrowseFolder()
        {
            var handler = new BrowseHandler();

            //set inital folder if directory exists
			if (!string.IsNullOrWhiteSpace(RootFolder) && Directory.Exists(RootFolder))
            {
                handler.InitialDirectory = RootFolder;
            }
            if (handler.FolderBrowserDialog())
            {
                RootFolder = handler.SelectedLocation;
            }
        }

	    #endregion

	    /// <summary>
	    /// Only the managed path does work: base resources are released first, then the recognition
	    /// settings view model.
	    /// </summary>
	    protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
                RecognitionSettingsVm?.Dispose();
            }
        }

        /// <summary>
        /// Single-file test: load OCR, validate, execute, store OCR, rebuild Results, then report
        /// the elapsed time. Every failure closes the progress window and is reported as a message
        /// instead of being rethrown.
        /// </summary>
        protected override void ProcessTestFile()
        {
            //trigger task cancellation
            var cts = new CancellationTokenSource();

            try
            {
                // Forwards each progress message reported by the locator to SendMessage.
                var progress = new ConsoleProgress<ProgressMessage>(data => { SendMessage(data); });

                // UseExistingRecogFiles is passed through to the handler, which decides whether
                // recognition results are loaded or produced for the test file.
                List<OcrResult> ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

                //Setup stopwatch
                var s = new System.Diagnostics.Stopwatch();
                var wfd = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
                // OCR results are attached to the document's first media item, which is the one
                // the locator reads from this document.
                wfd.Media[0].OcrResults = ocrResults;

                s.Start();

                InitializeProgressWindow(true, "Executing locator ...");

                // Validation runs before execution; all error strings are joined with newlines
                // into one exception, which the general catch shows as a single popup.
                var validations = Locator.Validate();
                if (validations.Any())
                    throw new Exception(string.Join(Environment.NewLine, validations.Select(p => p.ErrString)));
                // Runs in this call against a one-element document list with the local token.
                Locator.Execute(null, [wfd],0, progress, cts.Token, false, ".*");

                //close progress window after task complete
                progWindow.Dispatcher.Invoke(progWindow.Close);

                s.Stop();

                // Stores the document's OCR results through the handler after the locator has run.
                OcrResultHandler.StoreOcrResults(wfd);

                // Results is rebuilt from scratch. Each locator result is stamped with the test
                // file path and its document before being wrapped, so every item can refer back to
                // its source.
                Results.Clear();
                (Locator as FunctionFileLocator).Results.ForEach(p => p.FileNameFull = TestFileName);
                (Locator as FunctionFileLocator).Results.ForEach(p => p.Document = wfd);
                (Locator as FunctionFileLocator).Results.ForEach(p => Results.Add(new LocatorFunctionFileResultViewModel(p, this)));

                // ElapsedMilliseconds is converted to seconds for the message, e.g. 2500 ms
                // becomes 2.5.
                MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title, string.Format(Resources.Message_TestCompleted, s.ElapsedMilliseconds / 1000.0f));
            }
            catch (AggregateException ex)
            {
                // When any inner exception is a cancellation, only a plain message is sent;
                // otherwise the first inner exception's message is shown as an error popup.
                progWindow?.Dispatcher.Invoke(progWindow.Close);

	            if (ex.InnerExceptions.Any(p => p is OperationCanceledException))
		            MessageHandler.SendMessage("Task cancelled");
	            else MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.InnerException.Message);
			}
            catch (OperationCanceledException)
            {
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendMessage("Task cancelled");
	        }
			catch (Exception ex)
            {
                // The null-conditional close matters here because a failure in LoadOcrResults
                // happens before InitializeProgressWindow opens a window.
                progWindow?.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
			}
			finally
            {
                // Runs on every path, so the token source is released and the busy flag is cleared
                // even after an error.
                cts.Dispose();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Batch test over the documents currently selected in TestDocumentsViewModel. Progress
        /// uses a 1-based index, e.g. the second of five documents reports 2 of 5. It relies on
        /// progWindow and cts from the base class.
        /// </summary>
        protected override string ProcessLocatorMulti(IProgress<ProgressMessage> progress)
        {
            Results.Clear();
            var profileDocs = TestDocumentsViewModel.Instance.Documents.Where(p => p.IsSelected).ToList();

            var progressIndex = 0;
            var count = profileDocs.Count();
            foreach (var doc in profileDocs)
            {
                progressIndex++;
                progWindow.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, progressIndex, count, doc.Name), progressIndex, count);

                var ocrResults = OcrResultHandler.LoadOcrResults(doc.FullName, UseExistingRecogFiles);
                var wfd = new WorkflowDocument(Path.GetFileName(doc.FullName), doc.FullName);
                wfd.Media[0].OcrResults = ocrResults;
                Locator.Execute(null, [wfd], 0,progress, cts.Token, false, ".*");
                OcrResultHandler.StoreOcrResults(wfd);
                var funcLoc = (Locator as FunctionFileLocator);
                // Only the locator's first result per document is kept, so multiple matches on one
                // document appear as one row.
                var res = funcLoc.Results?.FirstOrDefault();

                if (res != null)
                {
                    res.FileNameFull = doc.FullName;
                    res.Document = wfd;
                    Results.Add(new LocatorFunctionFileResultViewModel(res, this));
                }
                else
                {
                    // With no result, a placeholder carrying just the file path and document is
                    // added, so every selected document still gets exactly one row.
                    Results.Add(new LocatorFunctionFileResultViewModel(new FunctionFileLocatorResult()
                                                                       {
                                                                           FileNameFull = doc.FullName,
                                                                           Document = wfd
                                                                       },
                                                                       this));
                }
            }

            // Results are delivered through the Results collection; the return value is always
            // null.
            return null;
        }
		
		#region Results File
		//checks results file for available match, if found, match will be highlighted
		protected override void ProcessResultsFile()
		{
            try
            {
                var matchCount = 0;
                var missingSamples = 0;

                //clear last matchlist
                Results.ToList().ForEach(p => p.MatchList.Clear());

                //read all results file
                var lines = File.ReadAllLines(ResultsFileName);
                //read header
                var fields = lines[0].Split(';');
                // Starts at 1 to skip the header line.
                for (int l = 1; l < lines.Count(); l++)
                {
                    //split into fields
                    var data = lines[l].Split(';');
                    //find corresponding sample results VM
                    var resVM = Results.FirstOrDefault(p => p.Result.FileName.Equals(data[0], StringComparison.InvariantCultureIgnoreCase));

                    //add match results if VM exists
                    if (resVM != null)
                    {
                        //assume result is okay
                        var match = true;
                        // Column 0 is the file name already used for the lookup; every following
                        // column is added to MatchList under the header name at the same index.
                        for (int i = 1; i < data.Length; i++)
                        {
                            //type not correct -> result not okay
                            if (i == 1)
                            {
                                // Type is compared trimmed and case-insensitively. A null Type
                                // yields null, and `?? true` turns that into a mismatch. Example:
                                // Type "Invoice" against column " invoice " still matches.
                                if (!resVM.Result.Type?.Equals(data[1].Trim(), StringComparison.InvariantCultureIgnoreCase) ?? true)
                                    match = false;
                            }

                            //subtype not corret -> result not okay
                            if (ContainsSubType)
                            {
                                // Subtype only counts toward the match when ContainsSubType is on;
                                // otherwise column 2 is merely recorded in MatchList.
                                if (i == 2)
                                {
                                    if (!resVM.Result.SubType?.Equals(data[2].Trim(), StringComparison.InvariantCultureIgnoreCase) ?? true)
                                        match = false;
                                }
                                resVM.HasSubType = true;
                            }

                            //add data for field
                            resVM.MatchList.Add(fields[i], data[i].Trim());
                        }

                        // A sample counts as matched only if neither the type check nor the
                        // subtype check cleared the flag.
                        if (match)
                            matchCount++;
                    }
                    else
                    {
                        // Counts results-file lines with no corresponding result item, not results
                        // that are absent from the file.
                        missingSamples++;
                    }
                }

                //refresh ICollectionView to enable sorting after IsMatch flag change
                var resList = Results.ToList();
                // Removing and re-adding the same items forces bound collection views to re-sort
                // on the changed match state.
                Results.Clear();
                Results.AddRange(resList);

                // Mismatches are results minus matches. For example, 10 results and 7 matches
                // report 3 mismatches.
                MessageHandler.SendPopupMessage(Resources.Message_LocatorResults_Title, lines != null ? string.Format(Resources.Message_LocatorResults, Results.Count, matchCount, Results.Count - matchCount, missingSamples) : null);
            }
            catch (Exception ex)
            {
                // Any read or parse failure, such as a missing file or a line with too few
                // columns, ends the check with an error popup.
                MessageHandler.SendPopupError("Error checking results file", ex.Message);
            }
        }

        //add sample to results file
        protected override void UpdateResultsFile()
        {
            // Adds current results to the results file, creating it with a FileName;Type;SubType
            // header when no file is set or the set file does not exist.
            try
            {
                //create file if it does not exist
                if (string.IsNullOrWhiteSpace(ResultsFileName) || !File.Exists(ResultsFileName))
                {
                    // Suggests Results.csv. ResultsFileName is updated only when the user confirms
                    // the dialog.
                    var dialog = new Microsoft.Win32.SaveFileDialog()
                    {
                        DefaultExt = ".csv",
                        Filter = "Csv Files (.csv)|*.csv",
                        FileName = "Results.csv"
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        ResultsFileName = dialog.FileName;
                    }

                    //create file
                    File.WriteAllText(ResultsFileName, "FileName;Type;SubType");
                }


                // The whole file is held in memory, edited as a list of lines and written back in
                // one call.
                var content = File.ReadAllLines(ResultsFileName).ToList();
                foreach (LocatorFunctionFileResultViewModel res in Results)
                {
                    // An existing entry is the first line that begins with the result's file name,
                    // compared case-insensitively.
                    string existingLine = content.FirstOrDefault(p => p.StartsWith(res.Result.FileName, StringComparison.OrdinalIgnoreCase));

                    if (existingLine == null)
                    {
                        // New samples are appended in header order; a null Type or SubType is
                        // written as an empty field.
                        content.Add($"{res.Result.FileName};{res.Result.Type};{res.Result.SubType}");
                    }
                    else
                    {
                        string[] fields = existingLine.Split(';');
                        // An existing line is replaced only when its Type column is blank, so
                        // types already recorded in the file are never overwritten.
                        if (string.IsNullOrWhiteSpace(fields[1]))
                            content[content.IndexOf(existingLine)] = $"{res.Result.FileName};{res.Result.Type};{res.Result.SubType}";
                    }
                }

                File.WriteAllLines(ResultsFileName, content);
                // The file may have just been created, so the process command re-evaluates whether
                // it can run.
                ProcessResultsFileCommand.InvalidateCanExecute();
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError("Error checking results file", ex.Message);
            }
        }
        #endregion
    }
}
