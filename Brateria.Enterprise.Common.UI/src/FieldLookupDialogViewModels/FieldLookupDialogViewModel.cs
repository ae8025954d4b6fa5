/*
 * Backs a lookup dialog whose first grid row is an editable search row, followed by result rows.
 * Search collects the non-blank cells of the first row into a dictionary keyed by column binding
 * names. It runs the supplied search function on a worker thread and replaces every row after the
 * first with the results. Selecting a result row enables SaveCommand, and Save copies that row's
 * values into Results and closes the window. RowNumberColumn numbers the result rows and leaves
 * the search row blank.
 */
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Common.UI.Gui.FieldLookupDialogViewModels
{
    public class FieldLookupDialogViewModel : ViewModelBase
    {
        public List<GridHeader> GridHeaders;

        /// <summary>
        /// Maps column binding names to search text and returns matching rows. It runs off the UI
        /// thread, so it must not touch WPF objects.
        /// </summary>
        readonly Func<Dictionary<string, string>, List<ResultRow>> searchAction;

        public List<string> Results { get; set; }
        public List<String> InitialValues;

        public FieldLookupDialogViewModel(List<GridHeader> gridHeaders, List<string> initialValues, Func<Dictionary<string, string>, List<ResultRow>> searchAction, string header = "Lookup Dialog") {
            GridHeaders = gridHeaders;
            InitialValues = initialValues;
            this.searchAction = searchAction;
            Header = header;

            // The search row is always Items[0]. Both Search and RowNumberColumn depend on that
            // position.
            Items.Add(new SearchRow(gridHeaders.Count, initialValues));

            // Prefilled values start a search at once. Because Search is async void, the
            // constructor returns at its first await, before any results arrive.
            if (initialValues.Any(p => !String.IsNullOrWhiteSpace(p)))
                Search();
        }

        RadObservableCollection<BaseRow> items;
        public RadObservableCollection<BaseRow> Items
        {
            get
            {
                if (items == null)
                    items = new RadObservableCollection<BaseRow>();

                return items;
            }
        }

        public BaseRow SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                selectedItem = value;
                // Re-queries CanSave so that the save button is enabled only for a result row, not
                // for the search row.
                SaveCommand.InvalidateCanExecute();
            }
        }

        /// <summary>
        /// Pairs values with columns by position, so value i is keyed by
        /// GridHeaders[i].BindingName. It needs a selected row with no more values than there are
        /// headers.
        /// </summary>
        public LookupResult LookupResult
        {
            get
            {
                LookupResult result = new LookupResult();
                for (int i = 0; i < SelectedItem.Results.Count; i++)
                {
                    result.Results.Add(GridHeaders[i].BindingName, selectedItem.Results[i]);
                }
                return result;
            }
        }

        string searchResult;
        public string SearchResult
        {
            get { return searchResult; }
            set
            {
                searchResult = value;
                OnPropertyChanged("SearchResult");
            }
        }

        string header;
        public string Header
        {
            get { return header; }
            set
            {
                header = value;
                OnPropertyChanged("Header");
            }
        }

        public bool CanSave
        {
            get
            {
                return SelectedItem != null && SelectedItem is ResultRow;
            }

        }
        DelegateCommand saveCommand;

        public DelegateCommand SaveCommand
        {
            get
            {
                if (saveCommand == null)
                    saveCommand = new DelegateCommand(p => Save((RadWindow)p), p => CanSave);
                return saveCommand;
            }
        }

        DelegateCommand searchCommand;

        public DelegateCommand SearchCommand
        {
            get
            {
                if (searchCommand == null)
                    searchCommand = new DelegateCommand(p => Search(), p => true);
                return searchCommand;
            }
        }

        private async void Search() {
            try {
                List<ResultRow> results = null;
                SearchResult = "Searching...";
                Dictionary<string, string> searches = new Dictionary<string, string>();
                // Blank cells are skipped. If two headers share a binding name, Add throws, and
                // the user sees the "Search failed" message.
                for (int i = 0; i < Items[0].Results.Count; i++) {
                    if (!string.IsNullOrWhiteSpace(Items[0].Results[i]))
                        searches.Add(GridHeaders[i].BindingName, Items[0].Results[i]);
                }

                if (searches.Count > 0) {
                    IsBusy = true;
                    BusyContent = "Loading records...";
                    // The await resumes on the UI thread before the rows are changed.
                    await Task.Run(() => { results = searchAction(searches); });
                    IsBusy = false;

                    // Removes rows from the end down to index 1 so the search row at index 0
                    // stays. With four rows, indices 3, 2 and 1 are removed.
                    for (int i = items.Count - 1; i > 0; i--) {
                        Items.RemoveAt(i);
                    }
                    Items.AddRange(results);
                    // Subtracting one leaves out the search row, so 25 result rows report 25.
                    SearchResult = "Search completed. Showing first " + (Items.Count - 1) + " results";
                }
                else
                    SearchResult = "No search values entered.";

            }
            catch (Exception ex) {
                // IsBusy is reset here because an exception from the search function skips the
                // reset after the await.
                SearchResult = "Search failed: " + ex.Message;
                IsBusy = false;
            }
        }

        protected void Save(RadWindow w)
        {
            if (this.CanSave)
            {
                // Results stays null unless a result row was chosen. The window closes either way,
                // and DialogResult is true only after a save.
                this.Results = SelectedItem.Results;
                w.DialogResult = true;
            }

            w.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {

                base.Dispose(true);
            }
        }
        BaseRow selectedItem;

        bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        string busyContent;
        public string BusyContent
        {
            get { return busyContent; }
            set
            {
                if (busyContent != value)
                {
                    busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }
    }

    public class RowNumberColumn : Telerik.Windows.Controls.GridViewColumn
    {
        public override FrameworkElement CreateCellElement(GridViewCell cell, object dataItem)
        {
            TextBlock result = cell.Content as TextBlock;

            if (result == null)
                result = new TextBlock();

            int id = DataControl.Items.IndexOf(dataItem);
            // Index 0 is the search row and gets an empty cell, so result rows show 1, 2, 3 and so
            // on. An item that is not found (index -1) is also blank.
            result.Text = id > 0 ? $"{id}" : "";
            
            return result;
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnPropertyChanged(args);

            if (args.PropertyName == "DataControl" && this.DataControl != null && this.DataControl.Items != null)
            {
                // A removal refreshes the column so the remaining rows are renumbered. A handler
                // is attached each time DataControl changes to a control that has items.
                this.DataControl.Items.CollectionChanged += (s, e) =>
                {
                    if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                        Refresh();
                };
            }
        }
    }
}
