/*
 * Edits a removal settings profile in the designer and runs a test removal on a sample file. Each
 * property casts the base SelectedProfile to RemovalSettings. When the removal type is
 * RemovePages, the properties read and write the PageRemovalSettings held in RemovalTypeObject;
 * for any other type they return fixed values and ignore writes. RefreshPageRemovalType rebuilds
 * the child editor in TypeVm and runs on construction, from the UpdateSubElements hook and after
 * either type property changes. ProcessTestFile copies the test file, loads OCR results, runs the
 * Remover in test mode on the copy, stores the results and opens the copy.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Removal;
using Brateria.Enterprise.Activities.Removal.Settings;
using Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RemovalViewModels
{
    public class RemovalViewModel : SettingsProfileViewModel
    {
        /// <summary>
        /// Child view model for the selected page removal type. It is null whenever RemovalType is
        /// not RemovePages and is set through TypeVm so bindings are notified.
        /// </summary>
        private TreeViewItemViewModel _typeVm;

        public RemovalViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        {
            // Builds TypeVm at once so the child editor matches the loaded profile. The profile
            // must be a RemovalSettings, or the cast in Settings throws.
            RefreshPageRemovalType();
        }

        public RemovalSettings Settings
        {
            get
            {
                // A direct cast, so a profile of any other type throws InvalidCastException
                // instead of giving null.
                return (RemovalSettings)SelectedProfile;
            }
            set
            {
                SelectedProfile = value;
                OnPropertyChanged(nameof(Settings));
            }
        }

        public RemovalTypes RemovalType
        {
            get
            {
                return Settings.RemovalType;
            }
            set
            {
                // The equality check stops a repeated write of the same value from rebuilding
                // TypeVm and raising events.
                if (Settings.RemovalType != value)
                {
                    Settings.RemovalType = value;
                    OnPropertyChanged(nameof(RemovalType));
                    // Both of these properties derive from RemovalType, so their bindings must be
                    // refreshed as well.
                    OnPropertyChanged(nameof(PageRemovalVisibility));
                    OnPropertyChanged(nameof(PageRemovalType));
                    // Rebuilds or clears the child editor. For example, switching to
                    // RemoveDocument sets TypeVm to null.
                    RefreshPageRemovalType();
                }
            }
        }

        public PageRemovalTypes PageRemovalType
        {
            get
            {
                // Assumes RemovalTypeObject is a PageRemovalSettings whenever RemovalType is
                // RemovePages; any other object throws here.
                if (Settings.RemovalType == RemovalTypes.RemovePages)
                {
                    return ((PageRemovalSettings)Settings.RemovalTypeObject).PageRemovalType;
                }
                // For any other removal type the getter reports Fixed and the setter does nothing,
                // so the settings are left unchanged.
                return PageRemovalTypes.Fixed;
            }
            set
            {
                if (Settings.RemovalType == RemovalTypes.RemovePages &&
                    ((PageRemovalSettings)Settings.RemovalTypeObject).PageRemovalType != value)
                {
                    ((PageRemovalSettings)Settings.RemovalTypeObject).PageRemovalType = value;
                    OnPropertyChanged(nameof(PageRemovalType));
                    // The page type changed, so a child editor of the matching kind is created.
                    RefreshPageRemovalType();
                }
            }
        }
        public Visibility PageRemovalVisibility
        {
            get
            {
                // Collapsed, unlike Hidden, also frees the layout space of the page removal
                // controls.
                if (Settings.RemovalType == RemovalTypes.RemovePages)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
   
            }
        }
        public TreeViewItemViewModel TypeVm
        {
            get
            {
                return _typeVm;
            }
            set
            {
                _typeVm = value;
                OnPropertyChanged(nameof(TypeVm));
            }
        }

        public EmptyMediaHandling EmptyMediaHandling
        {
            get
            {
                if (Settings.RemovalType == RemovalTypes.RemovePages)
                {
                    return ((PageRemovalSettings)Settings.RemovalTypeObject).EmptyMediaHandling;
                }
                // Reported when pages are not being removed; in that case writes are ignored.
                return EmptyMediaHandling.ThrowError;
            }
            set
            {
                if (Settings.RemovalType == RemovalTypes.RemovePages &&
                    value != ((PageRemovalSettings)Settings.RemovalTypeObject).EmptyMediaHandling)
                {
                    ((PageRemovalSettings)Settings.RemovalTypeObject).EmptyMediaHandling = value;
                    OnPropertyChanged(nameof(EmptyMediaHandling));
                }
            }
        }

        /// <summary>
        /// Always shows the option to reuse existing recognition files for this profile.
        /// </summary>
        public override Visibility UseExistingRecogFilesVisibility => Visibility.Visible;

        /// <summary>
        /// Base hook that keeps the child editor in step with the current settings.
        /// </summary>
        protected override void UpdateSubElements()
        {
            RefreshPageRemovalType();
        }

        #region Comboboxes

        /// <summary>
        /// Value and description pairs for combo box binding, produced anew by EnumHelper on each
        /// read.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> RemovalTypesList => EnumHelper.GetAllValuesAndDescriptions<RemovalTypes>();

        public IEnumerable<KeyValuePair<string, string>> PageRemovalTypesList => EnumHelper.GetAllValuesAndDescriptions<PageRemovalTypes>();

        public IEnumerable<KeyValuePair<string, string>> EmptyMediaHandlingList => EnumHelper.GetAllValuesAndDescriptions<EmptyMediaHandling>();
        #endregion
        public void RefreshPageRemovalType()
        {
            if (Settings.RemovalType == RemovalTypes.RemovePages)
            {
                // The child object is handed to each view model with an as-cast, so an object of
                // the wrong type arrives as null instead of throwing here.
                ActivityProcessType pageRemovalType = ((PageRemovalSettings)Settings.RemovalTypeObject).PageRemovalTypeObject;
                // Every PageRemovalTypes value needs a case here; an unlisted value reaches the
                // default branch and throws.
                switch (((PageRemovalSettings)Settings.RemovalTypeObject).PageRemovalType)
                {
                    case PageRemovalTypes.Blank:
                        TypeVm = new PageRemovalTypeBlankPageViewModel(this, pageRemovalType as PageRemovalTypeBlankPage);
                        break;
                    case PageRemovalTypes.Fixed:
                        TypeVm = new PageRemovalTypeFixedViewModel(this, pageRemovalType as PageRemovalTypeFixed);
                        break;
                    case PageRemovalTypes.Locator:
                        TypeVm = new ActivityProcessTypeLocatorViewModel(this, pageRemovalType as ActivityProcessTypeLocator);
                        break;
                    case PageRemovalTypes.Complex:
                        TypeVm = new ActivityProcessTypePatternViewModel(this, pageRemovalType as ActivityProcessTypePattern, false);
                        break;
                    default:
                        throw new Exception("Unhandled page removal type: " + ((PageRemovalSettings)Settings.RemovalTypeObject).PageRemovalType.ToString());
                }
            }
            else
            {
                // Clearing TypeVm raises a change, so the bound child editor disappears.
                TypeVm = null;
            }
        }
        protected override void ProcessTestFile()
        {
            try
            {
                // A fresh token source for each run, disposed in finally, so an earlier
                // cancellation cannot carry over.
                cts = new System.Threading.CancellationTokenSource();

                // Only page removal can be tested. The early return still passes through finally,
                // which disposes the token source and resets IsBusy.
                if (RemovalType == RemovalTypes.RemoveDocument)
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, Resources.Message_Error_RemovalPagesOnly);
                    return;
                }

                // Progress reports from the remover are forwarded to SendMessage.
                ConsoleProgress<ProgressMessage> progress = new ConsoleProgress<ProgressMessage>(data =>
                {
                    SendMessage(data);
                });

                BusyContent = "Executing page removal";

                IsBusy = true;

                // The copy sits next to the original with a suffix, so scan.pdf becomes
                // scan_removed.pdf in the same folder.
                string testFileOutputName = Path.Combine(Path.GetDirectoryName(TestFileName), Path.GetFileNameWithoutExtension(TestFileName) + "_removed" + Path.GetExtension(TestFileName));

                // A copy left by an earlier run is deleted first, because File.Copy without
                // overwrite throws when the target exists.
                if (File.Exists(testFileOutputName))
                {
                    File.Delete(testFileOutputName);
                }
                File.Copy(TestFileName, testFileOutputName);

                // Results are loaded for the original file and then pointed at the copy, so
                // removal and storage act on the copy and the original is left intact.
                List<OcrResult> ocrResult = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);

                foreach (OcrResult ocrMedia in ocrResult)
                {
                    ocrMedia.MediaFileName = testFileOutputName;
                }

                // The progress window is shown before the remover runs and is closed on every path
                // below.
                InitializeProgressWindow(true, "Executing removal ...");

                Remover remover = new Remover(progress, 0, cts.Token)
                {
                    IsTest = true
                };

                WorkflowDocument workflowDocument = new WorkflowDocument(Path.GetFileName(testFileOutputName), testFileOutputName);
                // The loaded OCR results are attached to the document's first media entry.
                workflowDocument.Media[0].OcrResults = ocrResult;

                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Returns zero-based indexes of the pages removed from the copy.
                List<int> removedPages = remover.RemovePages(null, workflowDocument, (PageRemovalSettings)Settings.RemovalTypeObject, Global.LoadedConfigId);

                sw.Stop();

                // Invoke runs Close on the window's own dispatcher thread.
                progWindow.Dispatcher.Invoke(progWindow.Close);

                // Each local database is unloaded after the run.
                DatabasesCollection.LocalDatabases.ForEach(p => (p as LocalDatabase).UnloadDatabase());

                // Stores the OCR results, which now refer to the copy.
                OcrResultHandler.StoreOcrResults(workflowDocument);

                // Float division turns milliseconds into seconds, so 2500 ms shows as 2.5. Indexes
                // are shown one-based, so removed pages [0, 3] appear as "1 - 4".
                MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title, string.Format(Resources.Message_ProcessingRemovalComplete, sw.ElapsedMilliseconds / 1000f, string.Join(" - ", removedPages.Select(p => p + 1))));

                // UseShellExecute opens the copy with the application associated with its
                // extension.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = testFileOutputName,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);

            }
            catch (OperationCanceledException)
            {
                // A failure while closing the window is swallowed so it cannot replace the
                // cancellation message.
                try
                {
                    progWindow.Dispatcher.Invoke(progWindow.Close);
                }
                catch { }
                MessageHandler.SendMessage("Task cancelled");
            }
            catch (AggregateException ae)
            {
                try
                {
                    progWindow.Dispatcher.Invoke(progWindow.Close);
                }
                catch { }
                // Cancellation raised inside a task arrives wrapped in an AggregateException, so
                // it is reported as a plain message instead of an error popup.
                if (ae.InnerException is OperationCanceledException)
                {
                    MessageHandler.SendMessage("Task cancelled");
                }
                else
                {
                    MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ae.Message);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    progWindow.Dispatcher.Invoke(progWindow.Close);
                }
                catch { }
                MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the early return for RemoveDocument.
                cts.Dispose();
                IsBusy = false;
            }
        }

    }
}
