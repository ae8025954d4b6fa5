using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Designer.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

/// <summary>
/// View model representing an invoice locator configuration in the designer.
/// Provides properties for all invoice locator settings including template, country, tax rates, and training.
/// </summary>
public class InvoiceLocatorViewModel : BaseLocatorViewModel
{
    #region Configuration property
    private RadObservableCollection<LocatorInvoiceFieldViewModel> _fields;
    private LocatorInvoiceFieldViewModel _selectedField;
    private List<BaseLocator>? _locatorsTemplateList; // Templates for Template Locator
    private List<BaseLocator>? _locatorsWithDefaultList; 
    #endregion

    public InvoiceLocatorViewModel(BaseLocator locator)
        : base(locator)
    {
        // Each locator has its own training database, named after the locator Id, in the project's
        // Training folder. EditDb builds the same path and must stay in step with it.
        var trainingDBPath = Path.Combine(Global.LoadedProjectFolder, "Training", locator.Id + ".mdb");

        // An existing database is never overwritten. The blank template next to the assembly is
        // copied only the first time.
        if (!File.Exists(trainingDBPath))
        {
            // CreateDirectory does nothing if the folder already exists. It must run before the
            // copy, which fails without the folder.
            Directory.CreateDirectory(Path.Combine(Global.LoadedProjectFolder, "Training"));
            File.Copy(Path.Combine(GetAssemblyDirectory(), "Training", "Training.mdb"), trainingDBPath);
        }
    }
    /// <summary>
    /// This is null if Locator is not an InvoiceLocator. All the properties below dereference it
    /// with that assumption.
    /// </summary>
    public InvoiceLocator? InvoiceLocator
    {
        get { return Locator as InvoiceLocator; }
    }
    /// <summary>
    /// This is only the file name of the training database, not a full path.
    /// </summary>
    public string LocatorId
    {
        get { return Locator.Id + ".mdb"; }
    }

    #region Configuration property
    /// <summary>
    /// Gets or sets the invoice locator type.
    /// </summary>
    public InvoiceLocatorTypes InvoiceLocatorType
    {
        get { return InvoiceLocator!.InvoiceLocatorType; }

        set
        {
            InvoiceLocator.InvoiceLocatorType = value;
            OnPropertyChanged(nameof(InvoiceLocatorType));
        }
    }
    /// <summary>
    /// Gets the visibility of advanced mode settings based on the current locator type.
    /// Advanced settings are only visible when InvoiceLocatorType is set to Advanced.
    /// </summary>
    public Visibility AdvancedModeVisibility
    {
        get
        {
            if (InvoiceLocatorType == InvoiceLocatorTypes.Advanced)
            {
                return Visibility.Visible;
            }

            // Hidden keeps the layout space of the advanced settings, whereas Collapsed would
            // remove it.
            return Visibility.Hidden;
        }
        
    }
    /// <summary>
    /// Gets the list of available invoice locator types for selection in the UI.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> InvoiceLocatorTypesList
    {
        // Each entry pairs an enum value with its description for the selection list.
        get { return EnumHelper.GetAllValuesAndDescriptions<InvoiceLocatorTypes>(); }
    }
    /// <summary>
    /// Gets or sets a value indicating whether training is activated for this invoice locator.
    /// </summary>
    public bool TrainingActivated
    {
        get { return InvoiceLocator!.TrainingActivated; }

        set
        {
            InvoiceLocator.TrainingActivated = value;
            OnPropertyChanged(nameof(TrainingActivated));
        }
    }
    #endregion

    #region Advanced property 
    /// <summary>
    /// Gets or sets the horizontal margin for field matching.
    /// </summary>
    public int MarginX
    {
        get { return InvoiceLocator!.MarginX; }

        set
        {
            InvoiceLocator.MarginX = value;
            OnPropertyChanged(nameof(MarginX));
        }
    }

    /// <summary>
    /// Gets or sets the vertical margin for field matching.
    /// </summary>
    public int MarginY
    {
        get { return InvoiceLocator!.MarginY; }

        set
        {
            InvoiceLocator.MarginY = value;
            OnPropertyChanged(nameof(MarginY));
        }
    }

    /// <summary>
    /// Gets or sets the minimum changed counter.
    /// </summary>
    public int MinChangedCounter
    {
        get { return InvoiceLocator!.MinChangedCounter; }

        set
        {
            InvoiceLocator.MinChangedCounter = value;
            OnPropertyChanged(nameof(MinChangedCounter));
        }
    }

    /// <summary>
    /// Gets or sets the tolerance for matching numeric values.
    /// </summary>
    public decimal Tolerance
    {
        get { return InvoiceLocator!.Tolerance; }

        set
        {
            InvoiceLocator.Tolerance = value;
            OnPropertyChanged(nameof(Tolerance));
        }
    }
    #endregion

    #region Extraction field property
    /// <summary>
    /// Gets the collection of extraction field view models.
    /// </summary>
    public RadObservableCollection<LocatorInvoiceFieldViewModel> Fields
    {
        // This getter rebuilds the list from InvoiceLocator.Fields on every read and creates new
        // view model instances each time. References taken from an earlier read are not the items
        // now bound.
        get
        {
            if (_fields == null)
            {
                _fields = new RadObservableCollection<LocatorInvoiceFieldViewModel>();
            }

            // Notifications are suspended so the clear and refill reach bound views as one change,
            // not one per field.
            _fields!.SuspendNotifications();
            _fields.Clear();

            foreach (var invoiceField in InvoiceLocator!.Fields)
            {
                // The rebuild keeps one view model per field name, compared case-insensitively.
                // When two fields differ only in case, the later one replaces the earlier one and
                // moves to the end of the list.
                var existingItem =
                    _fields.FirstOrDefault(p => p.Name.ToLower().Equals(invoiceField.Name.ToLower()));

                if (existingItem != null)
                {
                    _fields.Remove(existingItem);
                    _fields.Add(new LocatorInvoiceFieldViewModel(invoiceField, InvoiceLocator.Fields, this));
                }
                else
                {
                    _fields.Add(new LocatorInvoiceFieldViewModel(invoiceField, InvoiceLocator.Fields, this));
                }
            }

            _fields.ResumeNotifications();
            return _fields;
        }
    }
    /// <summary>
    /// Gets or sets the currently selected extraction field.
    /// </summary>
    public LocatorInvoiceFieldViewModel SelectedField
    {
        get { return _selectedField!; }

        set
        {
            // The change notification is raised only when a different instance is selected.
            if (_selectedField != value)
            {
                _selectedField = value;
                OnPropertyChanged(nameof(SelectedField));
            }
        }
    }
    #endregion

    #region locator object properties
    /// <summary>
    /// Gets or sets the field name used for template identification.
    /// </summary>
    public string TemplateField
    {
        get { return InvoiceLocator!.FieldTemplateId; }

        set
        {
            if (InvoiceLocator.FieldTemplateId != value)
            {
                InvoiceLocator.FieldTemplateId = value;
                OnPropertyChanged(nameof(TemplateField));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for template identification.
    /// </summary>
    public ILocator SelectedLocatorTemplate
    {
        get
        {
            // A null template locator maps to the placeholder at index 0 of LocatorsTemplateList.
            // The setter maps the placeholder back to null, so the round trip holds.
            if (InvoiceLocator!.LocatorTemplate == null)
            {
                return LocatorsTemplateList.First();
            }

            return InvoiceLocator.LocatorTemplate;
        }

        set
        {
            if (InvoiceLocator!.LocatorTemplate != value)
            {
                // Any locator whose name starts with "<" counts as the placeholder and is stored
                // as null. A real locator must not have a name that starts with "<".
                if (value.Name.StartsWith("<"))
                {
                    InvoiceLocator.LocatorTemplate = null;
                }
                else
                {
                    InvoiceLocator.LocatorTemplate = value;
                }                

                OnPropertyChanged(nameof(SelectedLocatorTemplate));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for amount matching.
    /// </summary>
    public ILocator SelectedLocatorAmounts
    {
        get { return InvoiceLocator!.LocatorAmounts; }

        set
        {
            if (InvoiceLocator.LocatorAmounts != value)
            {
                InvoiceLocator.LocatorAmounts = value;
                OnPropertyChanged(nameof(SelectedLocatorAmounts));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for total amount extraction.
    /// </summary>
    public ILocator SelectedLocatorTotalAmount
    {
        get { return InvoiceLocator!.LocatorTotalAmount; }

        set
        {
            if (InvoiceLocator.LocatorTotalAmount != value)
            {
                InvoiceLocator.LocatorTotalAmount = value;
                OnPropertyChanged(nameof(SelectedLocatorTotalAmount));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for invoice number extraction.
    /// </summary>
    public ILocator SelectedLocatorInvoiceNumber
    {
        get { return InvoiceLocator!.LocatorInvoiceNumber; }

        set
        {
            if (InvoiceLocator.LocatorInvoiceNumber != value)
            {
                InvoiceLocator.LocatorInvoiceNumber = value;
                OnPropertyChanged(nameof(SelectedLocatorInvoiceNumber));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for invoice date extraction.
    /// </summary>
    public ILocator SelectedLocatorInvoiceDate
    {
        get { return InvoiceLocator!.LocatorInvoiceDate; }

        set
        {
            if (InvoiceLocator.LocatorInvoiceDate != value)
            {
                InvoiceLocator.LocatorInvoiceDate = value;
                OnPropertyChanged(nameof(SelectedLocatorInvoiceDate));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for tax rates extraction.
    /// </summary>
    public ILocator SelectedLocatorTaxRates
    {
        get { return InvoiceLocator!.LocatorTaxRates; }

        set
        {
            if (InvoiceLocator.LocatorTaxRates != value)
            {
                InvoiceLocator.LocatorTaxRates = value;
                OnPropertyChanged(nameof(SelectedLocatorTaxRates));
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected locator for credit note detection.
    /// </summary>
    public ILocator SelectedLocatorCreditNote
    {
        get { return InvoiceLocator!.LocatorCreditNote; }

        set
        {
            if (InvoiceLocator.LocatorCreditNote != value)
            {
                InvoiceLocator.LocatorCreditNote = value;
                OnPropertyChanged(nameof(SelectedLocatorCreditNote));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for currency extraction.
    /// </summary>
    public ILocator SelectedLocatorCurrency
    {
        get { return InvoiceLocator!.LocatorCurrency; }

        set
        {
            if (InvoiceLocator.LocatorCurrency != value)
            {
                InvoiceLocator.LocatorCurrency = value;
                OnPropertyChanged(nameof(SelectedLocatorCurrency));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected locator for country extraction.
    /// </summary>
    public ILocator SelectedLocatorCountry
    {
        get
        {
            // This works like the template locator: null maps to the first entry of
            // LocatorsWithDefaultList.
            if (InvoiceLocator!.LocatorCountry == null)
            {
                return LocatorsWithDefaultList.First();
            }

            return InvoiceLocator.LocatorCountry;
        }

        set
        {
            if (InvoiceLocator!.LocatorCountry != value)
            {
                // A name starting with "<" marks the "<Use extraction field>" entry, which is
                // stored as null.
                if (value.Name.StartsWith("<"))
                {
                    InvoiceLocator.LocatorCountry = null;
                }
                else
                {
                    InvoiceLocator.LocatorCountry = value;
                }

                OnPropertyChanged(nameof(SelectedLocatorCountry));
            }
        }
    }
    /// <summary>
    /// Gets or sets the extraction field containing the country code.
    /// </summary>
    public string CountryField
    {
        get { return InvoiceLocator!.FieldCountry; }

        set
        {
            if (InvoiceLocator.FieldCountry != value)
            {
                InvoiceLocator.FieldCountry = value;
                OnPropertyChanged(nameof(CountryField));
            }
        }
    }
    /// <summary>
    /// Gets or sets the selected database for tax rate information.
    /// </summary>
    public LocalDatabase SelectedTaxRatesDatabase
    {
        get { return InvoiceLocator!.TaxRatesDatabase; }

        set
        {
            if (InvoiceLocator.TaxRatesDatabase != value)
            {
                InvoiceLocator.TaxRatesDatabase = value;
                OnPropertyChanged(nameof(SelectedTaxRatesDatabase));
            }
        }
    }
    /// <summary>
    /// Gets or sets the indicator text for invoice type identification.
    /// </summary>
    public string IndicatorInvoice
    {
        get { return InvoiceLocator!.IndicatorInvoice; }

        set
        {
            if (InvoiceLocator.IndicatorInvoice != value)
            {
                InvoiceLocator.IndicatorInvoice = value;
                OnPropertyChanged(nameof(IndicatorInvoice));
            }
        }
    }
    /// <summary>
    /// Gets or sets the indicator text for credit note identification.
    /// </summary>
    public string IndicatorCreditNote
    {
        get { return InvoiceLocator!.IndicatorCreditNote; }

        set
        {
            if (InvoiceLocator.IndicatorCreditNote != value)
            {
                InvoiceLocator.IndicatorCreditNote = value;
                OnPropertyChanged(nameof(IndicatorCreditNote));
            }
        }
    }
    /// <summary>
    /// Gets or sets the default currency code.
    /// </summary>
    public string CurrencyDefault
    {
        get { return InvoiceLocator!.CurrencyDefault; }

        set
        {
            if (InvoiceLocator.CurrencyDefault != value)
            {
                InvoiceLocator.CurrencyDefault = value;
                OnPropertyChanged(nameof(CurrencyDefault));
            }
        }
    }
    #endregion

    #region helper lists
    /// <summary>
    /// Gets the list of available locators for template identification, with an extraction field option first.
    /// </summary>
    public List<BaseLocator> LocatorsTemplateList
    {
        get
        {
            if (_locatorsTemplateList == null)
            {
                _locatorsTemplateList = LocatorsCollection.FormatLocators.Union(LocatorsCollection.ComboLocators)
                    .OrderBy(p => p.Name)
                    .ToList();

                // The placeholder is inserted after sorting so it always stays at index 0. The
                // getters above depend on First() returning it. The list is built once and cached,
                // so locators added to LocatorsCollection later do not appear here.
                _locatorsTemplateList.Insert(0, new FormatLocator{Name = "<Use extraction field as template ID>"});

            }
    
            return _locatorsTemplateList;
        }
    }

    /// <summary>
    /// Gets the list of available locators with a default option (format + combo locators).
    /// </summary>
    public List<BaseLocator> LocatorsWithDefaultList
    {
        get
        {
            if (_locatorsWithDefaultList == null)
            {
                _locatorsWithDefaultList = LocatorsCollection.FormatLocators.Union(LocatorsCollection.ComboLocators)
                    .OrderBy(p => p.Name)
                    .ToList();

                // As in LocatorsTemplateList, the placeholder is added after sorting and must stay
                // first.
                _locatorsWithDefaultList.Insert(0, new FormatLocator { Name = "<Use extraction field>" });

            }

            return _locatorsWithDefaultList;
        }
    }


    /// <summary>
    /// Gets the list of all available locators.
    /// </summary>
    public List<BaseLocator> LocatorsList
    {
        // Unlike the two lists above, this one has no placeholder and is rebuilt on every read.
        get { return LocatorsCollection.FormatLocators.Union(LocatorsCollection.ComboLocators)
                .OrderBy(p => p.Name).ToList();
        }
    }
    /// <summary>
    /// Gets the list of available local databases.
    /// </summary>
    public List<BaseDataset> DatabasesList
    {
        get { return DatabasesCollection.LocalDatabases.OrderBy(p => p.Name).ToList(); }
    }
    #endregion

    #region Results

    private RadObservableCollection<LocatorInvoiceResultViewModel> _results;

    /// <summary>
    /// Gets the collection of invoice locator result view models.
    /// </summary>
    public RadObservableCollection<LocatorInvoiceResultViewModel> Results
    {
        get
        {
            if (_results == null)
            {
                _results = new RadObservableCollection<LocatorInvoiceResultViewModel>();
            }

            return _results;
        }
    }

    #endregion

    #region Amount formatter property 

    /// <summary>
    /// Gets or sets the selected amount formatter.
    /// </summary>
    public FieldFormatterBase SelectedAmountFormatter
    {
        get
        {
            // A null formatter maps to the "<Default>" entry at index 0 of AmountFormattersList.
            if (InvoiceLocator!.Formatter == null)
            {
                return AmountFormattersList.First();
            }

            // A stored formatter that is not a FieldFormatterAmount comes back as null here.
            return InvoiceLocator.Formatter as FieldFormatterAmount;
        }
        set
        {
            if (InvoiceLocator!.Formatter != value)
            {
                // Only the exact name "<Default>" is matched here, with case and whitespace
                // significant, not the "<" prefix used by the locator lists.
                if (value.Name.Equals("<Default>"))
                {
                    InvoiceLocator.Formatter = null;
                }
                else
                {
                    // Only amount formatters are kept. Any other formatter type becomes null, the
                    // same as "<Default>".
                    InvoiceLocator.Formatter = value as FieldFormatterAmount;
                }
                OnPropertyChanged(nameof(SelectedAmountFormatter));
            }
        }
    }

    private List<FieldFormatterBase> _amountFormattersList;

    /// <summary>
    /// Gets the list of amount formatters.
    /// </summary>
    public List<FieldFormatterBase> AmountFormattersList
    {
        get
        {
            if (_amountFormattersList == null)
            {
                _amountFormattersList = FieldFormattersCollection.AmountFieldFormatters.ToList();
                // "<Default>" is inserted at index 0 once, when the list is first built.
                // SelectedAmountFormatter relies on that position.
                _amountFormattersList.Insert(0, new FieldFormatterAmount() { Name = "<Default>" });
            }
            return _amountFormattersList;
        }
    }

    #endregion

    #region Training properties
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the total amount field.
    /// </summary>
    public bool AutoTrainTotal
    {
        get { return InvoiceLocator!.AutoTrainTotal; }

        set
        {
            InvoiceLocator.AutoTrainTotal = value;
            OnPropertyChanged(nameof(AutoTrainTotal));
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the subtotal amount field.
    /// </summary>
    public bool AutoTrainSubTotal
    {
        get { return InvoiceLocator!.AutoTrainSubTotal; }

        set
        {
            InvoiceLocator.AutoTrainSubTotal = value;
            OnPropertyChanged(nameof(AutoTrainSubTotal));
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the tax total amount field.
    /// </summary>
    public bool AutoTrainTaxTotal
    {
        get { return InvoiceLocator!.AutoTrainTaxTotal; }

        set
        {
            InvoiceLocator.AutoTrainTaxTotal = value;
            OnPropertyChanged(nameof(AutoTrainTaxTotal));
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the currency field.
    /// </summary>
    public bool AutoTrainCurrency
    {
        get { return InvoiceLocator!.AutoTrainCurrency; }

        set
        {
            InvoiceLocator.AutoTrainCurrency = value;
            OnPropertyChanged(nameof(AutoTrainCurrency));
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the net amounts field.
    /// </summary>
    public bool AutoTrainNetAmounts
    {
        get { return InvoiceLocator!.AutoTrainNetAmounts; }

        set
        {
            InvoiceLocator.AutoTrainNetAmounts = value;
            OnPropertyChanged(nameof(AutoTrainNetAmounts));
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the tax amounts field.
    /// </summary>
    public bool AutoTrainTaxAmounts
    {
        get { return InvoiceLocator!.AutoTrainTaxAmounts; }

        set
        {
            InvoiceLocator.AutoTrainTaxAmounts = value;
            OnPropertyChanged(nameof(AutoTrainTaxAmounts));
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the invoice date field.
    /// </summary>
    public bool AutoTrainInvoiceDate
    {
        get { return InvoiceLocator!.AutoTrainInvoiceDate; }

        set
        {
            InvoiceLocator.AutoTrainInvoiceDate = value;
            OnPropertyChanged(nameof(AutoTrainInvoiceDate));
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to automatically train the invoice number field.
    /// </summary>
    public bool AutoTrainInvoiceNumber
    {
        get { return InvoiceLocator!.AutoTrainInvoiceNumber; }

        set
        {
            InvoiceLocator.AutoTrainInvoiceNumber = value;
            OnPropertyChanged(nameof(AutoTrainInvoiceNumber));
        }
    }
    /// <summary>
    /// Gets the command to clear the training database.
    /// </summary>
    public DelegateCommand ClearDbCommand
    {
        get
        {
            if (_clearDbCommand == null)
            {
                // The command is created on first use. Its can-execute check always returns true.
                _clearDbCommand = new DelegateCommand(p =>
                {
                    ClearDb();
                }, p => true);
            }

            return _clearDbCommand;
        }
    }

    private void ClearDb()
    {

    }

    private DelegateCommand _clearDbCommand;

    /// <summary>
    /// Gets the command to edit the training database.
    /// </summary>
    public DelegateCommand EditDbCommand
    {
        get
        {
            if (_editDbCommand == null)
            {
                _editDbCommand = new DelegateCommand(p =>
                {
                    EditDb();
                }, p => true);
            }

            return _editDbCommand;
        }
    }

    private void EditDb()
    {
        var trainingDBPath = Path.Combine(Global.LoadedProjectFolder, "Training", Locator.Id + ".mdb");

        if (!string.IsNullOrWhiteSpace(trainingDBPath) && File.Exists(trainingDBPath))
        {
            // use 'UseShellExecute' to let Windows figure out how to open a '.mdb' file.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = trainingDBPath,
                UseShellExecute = true
            };

            System.Diagnostics.Process.Start(psi);
        }
        else
        {
            MessageHandler.SendPopupError(Resources.Message_TrainingDatabase_Title, Resources.Message_Error_TrainingDatabaseNotFound);
        }
    }

    private DelegateCommand _editDbCommand;
    #endregion

    #region Helper methods

    public string GetAssemblyDirectory()
    {
        string codeBase = Assembly.GetExecutingAssembly().Location;
        UriBuilder uri = new UriBuilder(codeBase);
        // UnescapeDataString turns escaped characters back into literal ones, for example
        // "My%20App" into "My App", so the returned folder exists on disk.
        string path = Uri.UnescapeDataString(uri.Path);
        return Path.GetDirectoryName(path);
    }

    #endregion

    #region Run logic

    /// <summary>
    /// Tests the invoice locator against a single test document.
    /// </summary>
    protected override void ProcessTestFile()
    {
        var ct = new System.Threading.CancellationTokenSource();
        try
        {

            // Progress reports from the locator are forwarded to SendMessage.
            var progress = new ConsoleProgress<ProgressMessage>((data) =>
            {
                SendMessage(data);
            });

            List<OcrResult> ocrResults =
                OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

            var timer = new System.Diagnostics.Stopwatch();
            var wfd = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
            wfd.Media[0].OcrResults = ocrResults;

            // The timer also covers opening the progress window and validation, not only Execute.
            // The popup shows ElapsedMilliseconds / 1000f, so 2350 ms appears as 2.35 seconds.
            timer.Start();

            InitializeProgressWindow(true, "Executing locator ...");

            // Check if locator is setup correctly.
            var errorsFound = Locator.Validate();

            // All validation errors go into one exception, separated by newlines. The general
            // catch below closes the progress window and shows them in one popup.
            if (errorsFound.Any())
            {
                throw new Exception(string.Join(Environment.NewLine, errorsFound.Select(p => p.ErrString)));
            }

            // Run locator
            Locator.Execute(null, new List<WorkflowDocument>{wfd}, 0, progress, ct.Token, false, ".*");

            // Close progress window
            progWindow.Dispatcher.Invoke(progWindow.Close);

            timer.Stop();

            // Store OCR results after execution
            OcrResultHandler.StoreOcrResults(wfd);

            Results.Clear();

            // Each result gets the file name and document before it is wrapped, so the view models
            // can show the file and reach the document.
            InvoiceLocator!.Results.ForEach(p=>p.FileNameFull = TestFileName);
            InvoiceLocator.Results.ForEach(p => p.Document = wfd);
            InvoiceLocator.Results.ForEach(p => Results.Add(new LocatorInvoiceResultViewModel(p, this)));

            MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title,
                string.Format(Resources.Message_TestCompleted, (timer.ElapsedMilliseconds / 1000f)));

        }
        catch (AggregateException ae)
        {
            // The progress window may not exist yet if the failure happened before it opened, so
            // it is closed through null-conditional access and its dispatcher.
            progWindow?.Dispatcher.Invoke(progWindow.Close);

            // A cancellation inside any inner exception is reported as a cancel. Otherwise only
            // the first inner exception's message is shown.
            if (ae.InnerExceptions.Any(p => p is OperationCanceledException))
            {
                MessageHandler.SendMessage("Task cancelled");
            }
            else
            {
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ae.InnerException.Message);
            }
        }
        catch (OperationCanceledException)
        {
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            MessageHandler.SendMessage("Task cancelled");
        }
        catch (Exception ex)
        {
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
        }
        finally
        {
            // The finally block runs on every path, so IsBusy is always cleared, including after
            // errors and cancellation.
            ct.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Processes multiple documents using this invoice locator configuration.
    /// </summary>
    protected override string ProcessLocatorMulti(IProgress<ProgressMessage> progress)
    {
        Results.Clear();

        // Only documents selected in the test document list are processed, in list order. With
        // none selected, Results ends up empty.
        List<TestDocument> selectedDocuments = TestDocumentsViewModel.Instance.Documents
            .Where(p => p.IsSelected).ToList();

        // i is 1-based so the progress text reads, for example, "3 of 10", and it reaches
        // documentCount on the last document.
        int i = 0;
        int documentCount = selectedDocuments.Count();

        foreach (TestDocument document in selectedDocuments)
        {
            i++;

            progWindow.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, i, documentCount, document.Name), i, documentCount);

            // Exceptions in this loop are not caught here. They go to the caller, leaving the rows
            // added so far in Results.
            var ocrResults = OcrResultHandler.LoadOcrResults(document.FullName, UseExistingRecogFiles);
            var wfd = new WorkflowDocument(Path.GetFileName(document.FullName), document.FullName);
            wfd.Media[0].OcrResults = ocrResults;

            // Run locator
            Locator.Execute(null, new List<WorkflowDocument> { wfd }, 0, progress, cts.Token, false, ".*"); 
            
            // Store OCR results after execution
            OcrResultHandler.StoreOcrResults(wfd);

            // Only the first result of each run is kept.
            var result = InvoiceLocator!.Results?.FirstOrDefault();

            if (result != null)
            {
                
                result.FileNameFull = document.FullName;
                result.Document = wfd;

                Results.Add(new LocatorInvoiceResultViewModel(result, this));
            }
            else
            {
                // A document with no result still gets an empty row. This keeps one row per
                // selected document, so ProcessResultsFile can match every file by name.
                Results.Add(new LocatorInvoiceResultViewModel(new InvoiceLocatorResult { FileNameFull = document.FullName, Document = wfd }, this));
            }
        }

        return null;
    }

    protected override void ProcessResultsFile()
    {
        try
        {
            // Old expected values are cleared first, so loading a results file replaces earlier
            // matches instead of adding to them.
            Results.ToList().ForEach(p=>p.MatchList.Clear());

            // Expected format: the first line holds headers separated by ";". Each later line is a
            // file name followed by expected values in header order. For example, with headers
            // "File;Total" the line "a.pdf;12.50 " adds Total = "12.50" to a.pdf's row.
            var lines = System.IO.File.ReadAllLines(ResultsFileName);
            var headers = lines[0].Split(';');

            for (int i = 1; i < lines.Count(); i++)
            {
                var data = lines[i].Split(';');

                var searchItem =
                    Results.FirstOrDefault(
                        p => p.Result.FileName.Equals(data[0], StringComparison.InvariantCultureIgnoreCase));

                if (searchItem != null)
                {
                    // Column 0 is the file name, so values start at column 1 and are keyed by the
                    // header in the same column.
                    for (int j = 1; j < data.Length; j++)
                    {
                        searchItem.MatchList.Add(headers[j], data[j].Trim());
                    }
                }
            }

            // Removing and re-adding the same rows raises collection changes, so bound views
            // redraw rows whose MatchList was changed in place.
            var oldList = Results.ToList();
            Results.Clear();
            Results.AddRange(oldList);
        }
        catch (Exception ex)
        {
            // Any failure ends in this popup, including an empty file, where lines[0] does not
            // exist. Matches added before the failure stay in place.
            MessageHandler.SendPopupError("Error checking results file", ex.Message);
        }
    }
    #endregion

    #region IDisposable

    protected override void Dispose(bool disposing)
    {
        // Base cleanup runs only for explicit disposal, not from a finalizer.
        if (disposing)
        {
            base.Dispose(true);
        }
    }

    #endregion
}
