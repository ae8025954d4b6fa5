using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.TestSuite;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public partial class TestDocumentsViewModel
    {
        /// <summary>
        /// Runs the test suite file's workflow over its documents with the loaded configuration (040 TestSuiteRunner, as the
        /// ConfigCli's test-suite command runs it), showing the steps in the progress window, and hands the outcome to the test
        /// results page as the table it reads: the file name, one column per field, then CEDirectory (the document's folder),
        /// IsMatching (set once a results file is compared), IsFoundMatch (the codes of this run: the document's, then one per
        /// field; 1 valid, -1 not valid, 0 no value), IsValid (the codes against the results file) and IndexOrg.
        /// </summary>
        private async void ProcessTestSuite()
        {
            cts = new CancellationTokenSource();
            IsBusy = true;
            InitializeProgressWindow(true, "Executing test suite " + Path.GetFileName(TestSuiteFile));
            var progress = new Progress<ProgressMessage>(SendMessage);
            try
            {
                var definition = TestSuiteDefinitionSerializer.Load(TestSuiteFile);
                var settings = MainViewModel.Instance.Settings;
                var result = await Task.Run(() => new TestSuiteRunner().Run(settings, definition, progress, cts.Token));
                progWindow.UpdateProgress($"{result.Documents.Count} document(s) processed in {result.Elapsed.TotalSeconds:0.0} s");
                MessageHandler.SendTestResults?.Invoke(ToResultsTable(result).DefaultView);
            }
            catch (Exception ex)
            {
                progWindow.UpdateProgress(ex.Message);
            }
            finally
            {
                IsBusy = false;
                progWindow.ActionCancel = null;
            }
        }

        private static DataTable ToResultsTable(TestSuiteRunResult result)
        {
            var fieldNames = result.Documents.SelectMany(document => document.Fields.Select(field => field.Name)).Distinct().ToList();
            var table = new DataTable("TestSuite");
            table.Columns.Add("FileName");
            fieldNames.ForEach(name => table.Columns.Add(name));
            table.Columns.Add("CEDirectory");
            table.Columns.Add("IsMatching", typeof(bool));
            table.Columns.Add("IsFoundMatch");
            table.Columns.Add("IsValid");
            table.Columns.Add("IndexOrg", typeof(int));

            foreach (var document in result.Documents)
            {
                var row = table.NewRow();
                row["FileName"] = document.FileName;
                var codes = (document.Succeeded && document.GoldenComparison?.IsMatch != false ? "1" : "-1");
                foreach (var name in fieldNames)
                {
                    var field = document.Fields.FirstOrDefault(item => item.Name == name);
                    row[name] = field?.Value;
                    codes += string.IsNullOrEmpty(field?.Value) ? ";0" : field.IsValidationValid ? ";1" : ";-1";
                }

                row["CEDirectory"] = Path.GetDirectoryName(document.FullName);
                row["IsMatching"] = false;
                row["IsFoundMatch"] = codes;
                row["IsValid"] = codes;
                row["IndexOrg"] = table.Rows.Count;
                table.Rows.Add(row);
            }

            return table;
        }
    }
}
