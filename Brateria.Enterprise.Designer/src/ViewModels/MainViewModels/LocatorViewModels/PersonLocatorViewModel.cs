using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    /// <summary>
    /// View model of a person locator: the settings of its format locator and OCR profile, and
    /// after a test the names found, one entry a page of the test file in Results, in the order of
    /// the rows of ResultsTable (file name, page index, names).
    /// </summary>
    public class PersonLocatorViewModel : TextFormatLocatorViewModel
    {
        public PersonLocatorViewModel(BaseLocator locator)
            : base(locator)
        {
            ResultsTable.Columns.Add("FileName");
            ResultsTable.Columns.Add("PageIndex", typeof(int));
            ResultsTable.Columns.Add("Names");
        }

        public List<PersonLocatorPageResult> Results { get; } = new List<PersonLocatorPageResult>();

        public DataTable ResultsTable { get; } = new DataTable();

        protected override void ProcessLocator(IProgress<ProgressMessage> progress, List<OcrResult> ocrResults, Stopwatch stopwatch)
        {
            base.ProcessLocator(progress, ocrResults, stopwatch);
            Results.Clear();
            ResultsTable.Rows.Clear();
            foreach (var page in Alternatives.Select(p => p.Alternative).GroupBy(p => p.PageIndex))
            {
                Results.Add(new PersonLocatorPageResult(TestFileName, page.ToList()));
                ResultsTable.Rows.Add(Path.GetFileName(TestFileName), page.Key, string.Join(", ", page.Select(p => p.Value)));
            }
            OnPropertyChanged(nameof(ResultsTable));
        }
    }

    /// <summary>
    /// The names found on one page of a file.
    /// </summary>
    public record PersonLocatorPageResult(string FullPath, List<IAlternative> Alternatives);
}
