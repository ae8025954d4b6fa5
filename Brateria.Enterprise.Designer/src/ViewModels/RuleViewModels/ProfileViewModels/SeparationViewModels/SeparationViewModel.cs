/*
 * Backs a document separation profile in the designer tree, wrapping SeparationSettings properties
 * with change notification for the UI. Several visibility flags are worked out from the separation
 * type and position, so the setters of those values also raise notifications for the flags that
 * depend on them. RefreshSeparationType builds a sub view model that matches the current
 * separation type, and it runs at construction, on UpdateSubElements and whenever the type
 * changes. ProcessTestFile runs the separator in test mode on the chosen test file, then reports
 * the elapsed time and where each separated document starts.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

using Brateria.Enterprise.Activities.Separation;
using Brateria.Enterprise.Activities.Separation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;

#endregion

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SeparationViewModels
{
    public class SeparationViewModel : SettingsProfileViewModel
    {

        #region constructor

        public SeparationViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        {
            Icon = "/Brateria.Enterprise.Designer;component/Images/a.separate.png";
            // The type-specific sub view model has to exist as soon as the node is created.
            RefreshSeparationType();
        }

        #endregion

        #region properties

        /// <summary>
        /// Reads cast the profile to SeparationSettings. The setter replaces the whole profile and
        /// raises a change only for Settings, not for the properties that are derived from it.
        /// </summary>
        public SeparationSettings Settings
        {
            get { return (SeparationSettings)SelectedProfile; }
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        public bool RemoveFirstPageSeparator
        {
            get { return Settings.RemoveFirstPageSeparator; }
            set
            {
                if (value != Settings.RemoveFirstPageSeparator)
                {
                    Settings.RemoveFirstPageSeparator = value;
                    OnPropertyChanged("RemoveFirstPageSeparator");
                }
            }
        }

        /// <summary>
        /// This is the inverse of IsSplitMediaOnly. For example, setting it to true stores
        /// IsSplitMediaOnly = false.
        /// </summary>
        public bool IsCreateSubDocuments
        {
            get { return !Settings.IsSplitMediaOnly; }
            set
            {
                if (value != !Settings.IsSplitMediaOnly)
                {
                    Settings.IsSplitMediaOnly = !value;
                    OnPropertyChanged("IsCreateSubDocuments");
                }
            }
        }

        public Visibility IsCreateDocumentsVisibility
        {
            get
            {
                // Collapsed for Media separation and visible for every other type.
                if (SeparationType == SeparationTypes.Media)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility IsFirstPageSeparatorVisibility
        {
            get
            {
                // Shown only when the type is not Media and the separator comes Before the pages,
                // because that is the only case where a first-page separator can be removed.
                if (SeparationType == SeparationTypes.Media || Settings.SeparationPosition != SeparationPositions.Before)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public bool SeparateOnValueChange
        {
            get
            {
                // This only has an effect when the type object is a SeparationTypeLocator. For any
                // other object the getter returns false and the setter does nothing.
                Brateria.Enterprise.Activities.Separation.Settings.SeparationType.SeparationTypeLocator vm = Settings.SeparationTypeObject as Brateria.Enterprise.Activities.Separation.Settings.SeparationType.SeparationTypeLocator;
                return vm != null && vm.SeparateOnValueChange;
            }
            set
            {
                Brateria.Enterprise.Activities.Separation.Settings.SeparationType.SeparationTypeLocator vm = Settings.SeparationTypeObject as Brateria.Enterprise.Activities.Separation.Settings.SeparationType.SeparationTypeLocator;
                if (vm != null && value != vm.SeparateOnValueChange)
                {
                    vm.SeparateOnValueChange = value;
                    OnPropertyChanged("SeparateOnValueChange");
                }
            }
        }

        public EmptyMediaHandling EmptyMediaHandling
        {
            get { return Settings.EmptyMediaHandling; }
            set
            {
                if (value != Settings.EmptyMediaHandling)
                {
                    Settings.EmptyMediaHandling = value;
                    OnPropertyChanged("EmptyMediaHandling");
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> EmptyMediaHandlingList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<EmptyMediaHandling>(); }
        }

        public SeparationPositions SeparationPosition
        {
            get { return Settings.SeparationPosition; }
            set
            {
                if (value != Settings.SeparationPosition)
                {
                    Settings.SeparationPosition = value;
                    OnPropertyChanged("SeparationPosition");
                    // The first-page option depends on the position, so its visibility is
                    // refreshed here.
                    OnPropertyChanged("IsFirstPageSeparatorVisibility");
                    // Moving away from Before hides the first-page option, so it is reset through
                    // its property, which also raises its notification, so that a hidden setting
                    // does not stay switched on.
                    if (value != SeparationPositions.Before)
                    {
                        RemoveFirstPageSeparator = false;
                    }
                }
            }
        }

        public Visibility SeparationPositionsVisibility
        {
            get
            {
                // Positions can only be chosen for Locator and Complex separation.
                if (SeparationType != SeparationTypes.Locator && SeparationType != SeparationTypes.Complex)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> SeparationPositionsList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<SeparationPositions>(); }
        }

        public SeparationTypes SeparationType
        {
            get { return Settings.SeparationType; }
            set
            {
                if (value != Settings.SeparationType)
                {
                    Settings.SeparationType = value;
                    OnPropertyChanged("SeparationType");
                    // RefreshSeparationType swaps the sub view model and raises
                    // SeparationPositionsVisibility. The create-documents flag is raised
                    // separately here.
                    RefreshSeparationType();
                    OnPropertyChanged("IsCreateDocumentsVisibility");
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> SeparationTypesList
        {
            get { return EnumHelper.GetAllValuesAndDescriptions<SeparationTypes>(); }
        }

        private TreeViewItemViewModel separationTypeVm;

        public TreeViewItemViewModel SeparationTypeVm
        {
            get { return separationTypeVm; }
            set
            {
                separationTypeVm = value;
                OnPropertyChanged("SeparationTypeVm");
            }
        }

        /// <summary>
        /// Always visible for separation profiles, so the user can choose to reuse stored
        /// recognition results when testing.
        /// </summary>
        public override Visibility UseExistingRecogFilesVisibility
        {
            get { return Visibility.Visible; }
        }

        #endregion

        #region methods

        protected override void UpdateSubElements()
        {
            RefreshSeparationType();
        }

        /// <summary>
        /// Media needs no extra settings and gets no sub view model. Fixed, Locator and Complex
        /// each wrap the existing SeparationTypeObject. For the Locator and Complex cases it is
        /// cast with "as", so an object of a different type is passed on as null. Any other enum
        /// value throws.
        /// </summary>
        public void RefreshSeparationType()
        {
            OnPropertyChanged("SeparationPositionsVisibility");

            switch (Settings.SeparationType)
            {
                case SeparationTypes.Media:
                    SeparationTypeVm = null;
                    break;
                case SeparationTypes.Fixed:
                    SeparationTypeVm = new SeparationTypeFixedViewModel(this, Settings.SeparationTypeObject);
                    break;
                case SeparationTypes.Locator:
                    SeparationTypeVm = new ActivityProcessTypeLocatorViewModel(this, Settings.SeparationTypeObject as ActivityProcessTypeLocator);
                    break;
                case SeparationTypes.Complex:
                    SeparationTypeVm = new ActivityProcessTypePatternViewModel(this, Settings.SeparationTypeObject as ActivityProcessTypePattern, false);
                    break;
                default:
                    throw new Exception("Unhandled separation type: " + Settings.SeparationType);
            }
        }

        protected override void ProcessTestFile()
        {
            try
            {
                // A new token source is made for each run and disposed in the finally block, so
                // every test run can be cancelled separately.
                cts = new System.Threading.CancellationTokenSource();
                // Progress reports go to SendMessage, and Progress<T> posts them on the context
                // that was captured when it was created.
                IProgress<ProgressMessage> progressHandler = new Progress<ProgressMessage>(data => { SendMessage(data); });
                IsBusy = true;
                // UseExistingRecogFiles decides whether stored recognition results are reused or
                // created again.
                List<OcrResult> ocrResults = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);
                Stopwatch sw = new Stopwatch();

                InitializeProgressWindow(true, "Executing separation ...");
                List<SeparationData> separationData = null;
                Separator separator = new Separator(progressHandler, 0, cts.Token) { IsTest = true };
                WorkflowDocument workflowDocument = new WorkflowDocument(System.IO.Path.GetFileName(TestFileName), TestFileName);
                // The test document has a single medium, and it is given the OCR results so that
                // the separator works on text that has already been recognised.
                workflowDocument.Media[0].OcrResults = ocrResults;
                // The timing covers only the separation call, not loading, the progress window or
                // the clean-up.
                sw.Start();
                separationData = separator.SeparatePages(workflowDocument, Settings, workflowDocument.Media[0], null!);
                sw.Stop();
                progWindow.Dispatcher.Invoke(progWindow.Close);
                // Every local extraction database is unloaded after the test run.
                Brateria.Enterprise.Activities.Extraction.Settings.DatabasesCollection.LocalDatabases.ForEach(p => ((Brateria.Enterprise.Activities.Extraction.Settings.Databases.LocalDatabase)p).UnloadDatabase());
                OcrResultHandler.StoreOcrResults(workflowDocument);
                // The time is shown in seconds and the start pages are made one-based. For
                // example, 2350 ms and starts 0, 3 and 7 are shown as 2.35 and "1 - 4 - 8".
                MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title,
                    string.Format(Resources.Message_ProcessingSeparationComplete,
                    sw.ElapsedMilliseconds / 1000f, string.Join(" - ", separationData.Select(p => p.Start + 1))));
            }
            catch (OperationCanceledException)
            {
                progWindow.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (AggregateException err)
            {
                progWindow.Dispatcher.Invoke(progWindow.Close);
                // A cancellation that arrives wrapped inside an AggregateException is reported the
                // same way as a direct cancellation. Any other inner failure is shown as an error.
                if (err.InnerException is OperationCanceledException)
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, err.Message);
                }
            }
            catch (Exception err)
            {
                progWindow.Dispatcher.Invoke(progWindow.Close);
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, err.Message);
            }
            finally
            {
                cts.Dispose();
                // IsBusy is cleared on every path, including cancellation and errors.
                IsBusy = false;
            }
        }

        #endregion
    }
}
