/*
 * Shows whichever kind of test result arrives through MessageHandler.SendTestResults: an
 * ExtractionResults object, a DataView of test suite rows, or text. One visibility property per
 * kind makes only the matching view visible. For a DataView, ShowValidFields counts rows already
 * marked as failed. ProcessResultsFile compares each row with a semicolon-separated results file
 * named by the current suite definition and writes the outcome of each field back into the table.
 */
using System;
using System.IO;
using Telerik.Windows.Controls;
using System.Data;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;
using System.Linq;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public class TestResultsViewModel : ViewModelBase
    {
        private ExtractionResults _results;
        private DataView _dataList;
        private string _textResult;

        DelegateCommand _showValidFieldsCommand;
        public DelegateCommand ShowValidFieldsCommand
        {
            get
            {
                return _showValidFieldsCommand ?? (_showValidFieldsCommand = new DelegateCommand(
                    p => this.ShowValidFields(),
                    p => true));
            }
        }

        DelegateCommand _processResultsFileCommand;
        public DelegateCommand ProcessResultsFileCommand
        {
            get
            {
                return _processResultsFileCommand ?? (_processResultsFileCommand = new DelegateCommand(
                    p => this.ProcessResultsFile(),
                    p => true));
            }
        }

        public TestResultsViewModel()
        {
            MessageHandler.SendTestResults += HandleResults;
        }

        /// <summary>
        /// Each kind clears the other two. Any other object ends up as a null TextResult, because
        /// the as cast yields null for a non-string.
        /// </summary>
        private void HandleResults(object msg)
        {
            if (msg is ExtractionResults)
            {
                _results = (msg as ExtractionResults);
                TextResult = null;
                DataList = null;
            }
            else if (msg is DataView)
            {
                _results = null;
                TextResult = null;
                DataList = (msg as DataView);
            }
            else
            {
                _results = null;
                DataList = null;
                TextResult = (msg as string);
            }

            // The computed properties have no setters, so their changes are raised here after the
            // stored fields are updated.
            OnPropertyChanged("ExtractionResults");
            OnPropertyChanged("ExtractionResultsVisibility");
            OnPropertyChanged("TextResultsVisibility");
            OnPropertyChanged("TestSuiteVisibility");
        }

        public List<IExtractionResult>? ExtractionResults
        {
            get {
                if (_results != null) return _results.Results;
                return null; }
        }

        public DataView? DataList
        {
            get { return _dataList; }
            set
            {
                _dataList = value;
                OnPropertyChanged("DataList");
            }
        }

        public string? TextResult
        {
            get { return _textResult; }
            set
            {
                _textResult = value;
                OnPropertyChanged("TextResult");
            }
        }


        public Visibility TextResultsVisibility
        {
            get { 
                // Text is the fallback view, shown whenever neither extraction results nor a table
                // are present.
                if (ExtractionResults != null || DataList != null) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility ExtractionResultsVisibility
        {
            get
            {
                if (ExtractionResults != null) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public Visibility TestSuiteVisibility
        {
            get
            {
                if (DataList == null) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }


        private void ShowValidFields()
        {
            // Relies on a table layout shared with ProcessResultsFile. Column Count-4 holds a
            // flag, and column Count-3 holds a semicolon string whose first part is the
            // classification outcome. DataList must be set before this runs.
            int nRows = DataList.Table.Rows.Count;
            int nCols = DataList.Table.Columns.Count;
            int nProblems = 0;
            foreach (DataRow row in DataList.Table.Rows)
            {
                // Clears the flag on every row before counting.
                row[nCols - 4]  = false;
                // A row counts as a problem when that first part is "-1". With 20 rows, 3 of them
                // problems, the popup reads 17 / 20.
                if (row[nCols - 3].ToString().Split(';')[0].Equals("-1")){ nProblems++;}
            }
            MessageHandler.SendPopupMessage.Invoke("Test results - Show valid fields", $"Valid documents: {nRows - nProblems} / {nRows}");
        }

        private void ProcessResultsFile()
        {
            // Any exception, such as a result line with fewer fields than a mapped header
            // position, is shown as an error popup instead of propagating.
            try
            {
                int validResults = 0;
                int missingInResultFile = 0;
                int falsePositive = 0;

                // OutputFolder is used as the path of a single results file. A missing definition,
                // a blank value or a file that does not exist stops here with a popup.
                var resultsFile = TestDocumentsViewModel.Instance.TestSuiteDefinition?.OutputFolder;
                if (string.IsNullOrWhiteSpace(resultsFile) || !File.Exists(resultsFile))
                {
                    MessageHandler.SendPopupMessage.Invoke("Missing results file", "Results file not set or not found in the currently loaded testsuite file");
                    return;
                }

                var lines = File.ReadAllLines(resultsFile);

                // Get mapping between testsuite headers and results file headers
                int[] headerIDs = new int[DataList.Table.Columns.Count - 6];

                // The first line is the header row. Each field column from 1 to Count-6 is mapped
                // to its header position, ignoring case, or to -1 when absent; for example, a
                // table of 10 columns has 4 field columns.
                var headers = lines[0].Split(';').ToList();
                for (int i = 1; i < DataList.Table.Columns.Count - 5; i++)
                {
                    int headerPos = headers.FindIndex(p => p.Equals(DataList.Table.Columns[i].ColumnName, System.StringComparison.InvariantCultureIgnoreCase));
                    headerIDs[i - 1] = headerPos;
                }


                // Go through the rows in the testsuite and check if they match the result list
                foreach (DataRow row in DataList.Table.Rows)
                {
                    // Matches the row's key in column 0 against the first field of each line,
                    // ignoring case, and the first match wins.
                    var resultLine = lines.FirstOrDefault(p => p.Split(';')[0].Equals(row[0].ToString(), StringComparison.InvariantCultureIgnoreCase));
                    
                    // Do only check documents that are in the result file
                    if (resultLine != null)
                    {
                        var resultData = resultLine.Split(';');

                        string validValues = "";

                        // The first part of column Count-3 is the classification outcome, and it
                        // is placed in front of the new field outcomes.
                        string classificationPass = row[DataList.Table.Columns.Count - 3].ToString().Split(';')[0];
                        for(int i = 0; i < headerIDs.Length; i++)
                        {
                            // Each field becomes 0 when its column is absent or blank, -1 when the
                            // values differ ignoring case, and 1 when they match. Three fields
                            // that match, are blank and differ give "1;0;-1".
                            if (headerIDs[i] == -1 || string.IsNullOrWhiteSpace(resultData[headerIDs[i]]))         // Column does not exist
                                validValues += i == 0 ? "0" : ";0";
                            else if (!resultData[headerIDs[i]].Equals(row[i+1].ToString(), System.StringComparison.InvariantCultureIgnoreCase))    // Data differs
                                validValues += i == 0 ? "-1" : ";-1";
                            else       // Results match the testsuite
                                validValues += i == 0 ? "1" : ";1";
                        }
                        // Marks the row as checked and stores the classification outcome followed
                        // by the field outcomes in column Count-2, for example "1;1;0;-1".
                        row[DataList.Table.Columns.Count - 4] = true;
                        row[DataList.Table.Columns.Count - 2] = classificationPass + ";" + validValues;

                        // A row is valid only if no field is -1. A row with a -1 field whose
                        // classification part is not -1 also counts as a false positive.
                        if (!validValues.Contains("-1")) validResults++;

                        if (validValues.Contains("-1") && !classificationPass.Equals("-1")) falsePositive++;
                    }
                    else missingInResultFile++;
                }

                // Invalid is the total number of rows minus the valid ones, so rows missing from
                // the results file also count as invalid.
                MessageHandler.SendPopupMessage.Invoke("Test results - Show results file matching", lines == null? null : $"Results: Documents: {DataList.Table.Rows.Count} - Valid: {validResults} - Invalid: {DataList.Table.Rows.Count - validResults} - Not in result set: {missingInResultFile} - False positive documents: {falsePositive}");
            }
            catch (Exception ex) { MessageHandler.SendPopupError.Invoke("Error checking results file", ex.Message); }
        }
    }
}
