/*
 * View model behind the designer's NLP locator. It passes the locator's NlpLocator settings
 * through as bindable properties and runs the locator on test documents. ProcessTestFile loads OCR
 * results for one test file, validates and executes the locator, and stores the OCR results back.
 * It then turns the enabled fields' results into a one-row table and a flat list of alternatives.
 * ProcessLocatorMulti runs the same execution over each selected test document but builds no table
 * and returns null.
 */
#pragma warning disable 0105
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Data;
using Brateria.Enterprise.Common;

#pragma warning restore 0105

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public sealed class NlpLocatorViewModel : BaseLocatorViewModel
{
   #region Variables

   private DataView _dataList;
   private ProfileStringSelectViewModel _recognitionSettingsVm;
   private RadObservableCollection<LocatorNlpFieldViewModel> _fields;
   private LocatorNlpFieldViewModel _selectedField;
   private RadObservableCollection<CEDataRow> _dataRows;

   #endregion

   public NlpLocatorViewModel(BaseLocator locator) : base(locator)
   {
      // The locator passed in must be a FormatLocator whose runtime type is NlpLocator; otherwise
      // the cast throws, or OcrSettings is read from null.
      RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings",
                                                               ProfilesCollection.OcrSettingsProfiles,
                                                               ((FormatLocator)Locator as NlpLocator).OcrSettings,
                                                               typeof(RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels.OcrSettingsViewModel),
                                                               Locator, this);
   }

   /// <summary>
   /// Yields null when Locator is not an NlpLocator; every pass-through property below reads and
   /// writes through it.
   /// </summary>
   public NlpLocator Settings => Locator as NlpLocator;

   public LocatorOcrTypes LocatorOcrType
   {
      get => Settings.LocatorOcrType;
      set
      {
         // Raises a change only when the value differs, whereas EndPoint and ApiKey raise one on
         // every set.
         if (Settings.LocatorOcrType != value)
         {
            Settings.LocatorOcrType = value;
            OnPropertyChanged();
         }
      }
   }

   /// <summary>
   /// Holds one inner list per processed document. ProcessTestFile builds it, and
   /// ProcessLocatorMulti empties it.
   /// </summary>
   public List<List<IAlternative>> Results { get; set; }

   public string EndPoint
   {
      get => Settings.EndPoint;
      set
      {
         Settings.EndPoint = value;
         OnPropertyChanged();
      }
   }

   public string ApiKey
   {
      get => Settings.ApiKey;
      set
      {
         Settings.ApiKey = value;
         OnPropertyChanged();
      }
   }

   public Visibility PerformOcrVisibility => Visibility.Visible;

   public DataView DataList
   {
      get => _dataList;
      set
      {
         _dataList = value;
         OnPropertyChanged();
      }
   }

   public ProfileStringSelectViewModel RecognitionSettingsVm
   {
      get => _recognitionSettingsVm;
      set
      {
         if (_recognitionSettingsVm != value)
         {
            _recognitionSettingsVm = value;
            OnPropertyChanged();
         }
      }
   }

   public RadObservableCollection<LocatorNlpFieldViewModel> Fields
   {
      get
      {
         // Every read clears and rebuilds the collection from Settings.Fields, so each read
         // creates new item instances and SelectedField can point at one no longer in the list.
         _fields ??= [];

         _fields.SuspendNotifications();
         _fields.Clear();
         foreach (INlpLocatorField nlpField in Settings.Fields)
         {
            // The collection was just cleared, so this lookup only finds an entry added earlier in
            // this same loop, that is, a duplicate name compared without case. For example,
            // "Total" then "TOTAL" leave a single entry built from "TOTAL".
            LocatorNlpFieldViewModel existField =
               _fields.FirstOrDefault(p => p.Name.Equals(nlpField.Name, StringComparison.OrdinalIgnoreCase));

            if (existField != null)
            {
               _fields.Remove(existField);
               _fields.Add(new LocatorNlpFieldViewModel(nlpField, Settings.Fields, this));
            }
            else
            {
               _fields.Add(new LocatorNlpFieldViewModel(nlpField, Settings.Fields, this));
            }
         }

         _fields.ResumeNotifications();
         return _fields;
      }
   }

   public LocatorNlpFieldViewModel SelectedField
   {
      get => _selectedField;
      set
      {
         if (_selectedField != value)
         {
            _selectedField = value;
            OnPropertyChanged();
         }
      }
   }

   public RadObservableCollection<CEDataRow> DataRows => _dataRows ??= [];

   #region Commands

   /// <summary>
   /// Offers a csv open dialog that starts in the folder of the current ResultsFileName when that
   /// folder exists, and changes ResultsFileName only when the dialog reports a selection.
   /// </summary>
   private void BrowseResultsFile()
   {
      BrowseHandler result = new()
      {
         DefaultExtension = ".csv", DefaultFilter = "Csv Files (.csv)|*.csv"
      };

      if (!string.IsNullOrWhiteSpace(ResultsFileName) &&
          Directory.Exists(Path.GetDirectoryName(ResultsFileName)))
      {
         result.InitialDirectory = Path.GetDirectoryName(ResultsFileName);
      }

      if (result.OpenFileDialog())
      {
         ResultsFileName = result.SelectedLocation;
      }
   }

   #endregion

   protected override void Dispose(bool disposing)
   {
      // Base disposal runs first, then the owned recognition settings view model is disposed;
      // nothing is done when disposing is false.
      if (disposing)
      {
         base.Dispose(true);
         RecognitionSettingsVm?.Dispose();
      }
   }

   protected override void ProcessTestFile()
   {
      CancellationTokenSource ts = new();

      // Each progress message from the locator is forwarded to SendMessage.
      ConsoleProgress<ProgressMessage> progress = new(data => { SendMessage(data); });

      try
      {
         List<OcrResult> ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

         Stopwatch sw = new();
         WorkflowDocument inputDoc = new(Path.GetFileName(TestFileName), TestFileName);

         // Only the first medium of the document receives the loaded OCR results.
         inputDoc.Media[0].OcrResults = ocrResults;


         // The timing starts after the OCR results are loaded and ends once the progress window
         // closes, so storing results is not counted.
         sw.Start();
         InitializeProgressWindow(true, "Executing locator ...");

         // All validation errors are joined with newlines into one exception. The general catch
         // shows it as a popup, and the locator is not executed.
         List<ValidateResult> validateResults = Locator.Validate();

         if (validateResults.Any())
         {
            throw new Exception(string.Join(Environment.NewLine, validateResults.Select(p => p.ErrString)));
         }

         Locator.Execute(null, [inputDoc], 0, progress, ts.Token, false, ".*", null, false);

         progWindow.Dispatcher.Invoke(progWindow.Close);
         sw.Stop();

         // Writes the document's OCR results back after execution.
         OcrResultHandler.StoreOcrResults(inputDoc);

         #region Process Results

         Results = [];

         // Only fields whose IsEnabled equals true produce columns and alternatives.
         List<INlpLocatorField> fields =
            Settings.Fields.Where(p => p.IsEnabled == true).ToList();

         if (fields.Any())
         {
            DataTable dt = new();
            fields.ForEach(p => dt.Columns.Add(new DataColumn(p.Name)));

            DataRow row = dt.NewRow();
            row[0] = Path.GetFileName(TestFileName);

            Results.Add([]);
            for (int i = 0; i < fields.Count; i++)
            {
               // Each cell holds the field's result values joined with "; ". For example, values
               // 12 and 15 give "12; 15", and a field with no results gives an empty string.
               row[i] = string.Join("; ", fields[i].Results.Select(p => p.Value));

               if (fields[i].Results.Any())
               {
                  // Tags each alternative with its field name so the flattened list still shows
                  // where every value came from.
                  fields[i].Results.ForEach(p => p.DescriptionValue = fields[i].Name);
                  Results.Last().AddRange(fields[i].Results);
               }
            }

            dt.Rows.Add(row);
            // The alternative carrying the test file path is always the last item of the
            // document's inner list.
            Results.Last().Add(new Alternative
            {
               Value = TestFileName
            });

            DataList = dt.DefaultView;
         }
         else
         {
            // With no enabled fields, the grid is cleared and Results stays an empty list with no
            // inner list.
            DataList = null;
         }

         #endregion

         // Elapsed milliseconds are divided by 1000f to give seconds, so 2500 ms shows as 2.5.
         MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title,
                                                          string.Format(Resources.Message_TestCompleted,
                                                                        sw.ElapsedMilliseconds / 1000f));
      }
      catch (AggregateException e)
      {
         // The window may not exist yet, for example when loading OCR results fails before
         // InitializeProgressWindow. If any inner exception is a cancellation, only a message is
         // sent; otherwise the first inner exception's message is shown.
         progWindow?.Dispatcher.Invoke(progWindow.Close);
         if (e.InnerExceptions.Any(p => p is OperationCanceledException))
         {
            MessageHandler.SendMessage("Task cancelled");
         }
         else
         {
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, e.InnerException.Message);
         }
      }
      catch (OperationCanceledException)
      {
         progWindow?.Dispatcher.Invoke(progWindow.Close);
         MessageHandler.SendMessage("Task cancelled");
      }
      catch (Exception e)
      {
         progWindow?.Dispatcher.Invoke(progWindow.Close);
         MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, e.Message);
      }
      finally
      {
         // Runs on every path, so the token source is released and IsBusy is cleared even after an
         // error or cancellation.
         ts.Dispose();
         IsBusy = false;
      }
   }

   /// <summary>
   /// Uses progWindow without a null check, so the caller must have created the progress window.
   /// Exceptions are not caught here and reach the caller.
   /// </summary>
   protected override string ProcessLocatorMulti(IProgress<ProgressMessage> progress)
   {
      // Results is created if needed and emptied, but nothing here refills it, so it stays empty
      // after a multi-document run.
      Results ??= [];
      Results.Clear();

      List<TestDocument> selItems = TestDocumentsViewModel.Instance.Documents.Where(p => p.IsSelected).ToList();
      int i = 0;
      int c = selItems.Count();

      foreach (TestDocument item in selItems)
      {
         i++;
         // The counter is 1-based, so the third of five documents reports 3 of 5.
         progWindow.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, i, c, item.Name), i, c);

         List<OcrResult> ocrResults = OcrResultHandler.LoadOcrResults(item.FullName, UseExistingRecogFiles);

         WorkflowDocument inputDoc = new(Path.GetFileName(item.FullName), item.FullName);

         inputDoc.Media[0].OcrResults = ocrResults;


         // Uses the shared cts token rather than a local one, so a cancellation requested through
         // it reaches every document's execution.
         Locator.Execute(null, [inputDoc], 0, progress, cts.Token, false, ".*", null, false);

         OcrResultHandler.StoreOcrResults(inputDoc);
      }

      return null;
   }
}
