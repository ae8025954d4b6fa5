/*
 * Exposes a metadata-cleaning settings profile to the designer's bindings and runs it on a single
 * test file. Each bindable property reads and writes the MetadataCleaningSettings held as the
 * selected profile and raises a change notification so the view refreshes. The database picker and
 * the two dictionary pickers use cached lists whose first item is a placeholder named "<None>".
 * The setters turn that placeholder into a null setting. ProcessTestFile wraps the test file in a
 * one-document process, runs MetadataCleaner on it with these settings, reports the elapsed time
 * and opens the resulting file.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.MetadataCleaning;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using System.IO;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public class MetadataCleaningViewModel : SettingsProfileViewModel
{

    /// <summary>
    /// DatabasesList builds this the first time it is read and keeps it for the life of this view
    /// model. Later changes to DatabasesCollection therefore do not reach the picker.
    /// </summary>
    private List<BaseDataset>? _databasesList;
    /// <summary>
    /// DictionariesList caches this in the same way, and both dictionary pickers share it.
    /// </summary>
    private List<BaseDataset>? _dictionariesList;

    public MetadataCleaningViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
    {
    }

    public MetadataCleaningSettings Settings
    {
        // The cast throws InvalidCastException if the selected profile is any other settings type.
        // Every property below relies on this view model being created for a metadata-cleaning
        // profile.
        get => (MetadataCleaningSettings)SelectedProfile;
        set
        {
            SelectedProfile = value;
            OnPropertyChanged(nameof(Settings));
        }
    }

    public MetadataCleaningTypes MetadataCleaningType
    {
        get => Settings.MetadataCleaningType;
        set
        {
            // A change is written and notified only when the value really differs.
            // PartialCleaningVisibility is raised as well because it is computed from this value
            // and has no setter of its own to notify.
            if (Settings.MetadataCleaningType != value)
            {
                Settings.MetadataCleaningType = value;
                OnPropertyChanged(nameof(MetadataCleaningType));
                OnPropertyChanged(nameof(PartialCleaningVisibility));
            }
        }
    }

    /// <summary>
    /// The expression body calls EnumHelper again on every read. It supplies the items for the
    /// cleaning-type picker.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> MetadataCleaningTypesList => EnumHelper.GetAllValuesAndDescriptions<MetadataCleaningTypes>();

    /// <summary>
    /// This is the shared item source for all the per-field CleaningConditions pickers below.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> CleaningConditionsList => EnumHelper.GetAllValuesAndDescriptions<CleaningConditions>();

    public bool IsExportToDatabase
    {
        get => Settings.IsExportToDatabase;
        set
        {
            Settings.IsExportToDatabase = value;
            OnPropertyChanged(nameof(IsExportToDatabase));
        }
    }

    public BaseDataset Database
    {
        // When no database is stored, the getter returns the "<None>" placeholder at the head of
        // DatabasesList. Because that list is cached, it is the same instance the picker already
        // holds, so the picker can select it.
        get => Settings.Database ?? DatabasesList.First();
        set
        {
            if (Settings.Database != value)
            {
                // The placeholder is recognised by its name, not by reference or type. Choosing it
                // while nothing is stored still passes the inequality check (null differs from the
                // placeholder), so null is written again and a notification is raised.
                if (value.Name.Equals("<None>"))
                {
                    //No extraction database selected
                    Settings.Database = null;
                }
                else
                {
                    // The "as" cast stores null for any chosen item that is not a
                    // RelationalDatabase. The getter then shows that null as "<None>".
                    Settings.Database = value as RelationalDatabase;
                }
                OnPropertyChanged(nameof(Database));
            }
        }
    }

    public List<BaseDataset> DatabasesList
    {
        get
        {
            if (_databasesList == null)
            {
                _databasesList = DatabasesCollection.RelationalDatabases.ToList();
                // The placeholder is a LocalDatabase carrying the name the Database setter checks
                // for. It is never stored in the settings.
                _databasesList.Insert(0, new LocalDatabase() { Name = "<None>" });
            }
            return _databasesList;
        }
    }

    public int MaxDegreeOfParallelism
    {
        get => Settings.MaxDegreeOfParallelism;
        set
        {
            // Unlike the guarded setters, this one writes and notifies even when the value is
            // unchanged. No range check is applied here.
            Settings.MaxDegreeOfParallelism = value;
            OnPropertyChanged(nameof(MaxDegreeOfParallelism));
        }
    }

    public int Timeout
    {
        get => Settings.Timeout;
        set
        {
            Settings.Timeout = value;
            OnPropertyChanged(nameof(Timeout));
        }
    }

    /// <summary>
    /// Each CleaningConditions property below follows the same pattern: compare with the stored
    /// value, then write and notify only on a change.
    /// </summary>
    public CleaningConditions IsCleanAuthor
    {
        get => Settings.IsCleanAuthor;
        set
        {
            if (Settings.IsCleanAuthor != value)
            {
                Settings.IsCleanAuthor = value;
                OnPropertyChanged(nameof(IsCleanAuthor));
            }
        }
    }

    public CleaningConditions IsCleanCreator
    {
        get => Settings.IsCleanCreator;
        set
        {
            if (Settings.IsCleanCreator != value)
            {
                Settings.IsCleanCreator = value;
                OnPropertyChanged(nameof(IsCleanCreator));
            }
        }
    }

    public CleaningConditions IsCleanTitle
    {
        get => Settings.IsCleanTitle;
        set
        {
            if (Settings.IsCleanTitle != value)
            {
                Settings.IsCleanTitle = value;
                OnPropertyChanged(nameof(IsCleanTitle));
            }
        }
    }

    public CleaningConditions IsCleanCustomProperties
    {
        get => Settings.IsCleanCustomProperties;
        set
        {
            if (Settings.IsCleanCustomProperties != value)
            {
                Settings.IsCleanCustomProperties = value;
                OnPropertyChanged(nameof(IsCleanCustomProperties));
            }
        }
    }

    public CleaningConditions IsCleanSubject
    {
        get => Settings.IsCleanSubject;
        set
        {
            if (Settings.IsCleanSubject != value)
            {
                Settings.IsCleanSubject = value;
                OnPropertyChanged(nameof(IsCleanSubject));
            }
        }
    }

    public CleaningConditions IsCleanDescription
    {
        get => Settings.IsCleanDescription;
        set
        {
            if (Settings.IsCleanDescription != value)
            {
                Settings.IsCleanDescription = value;
                OnPropertyChanged(nameof(IsCleanDescription));
            }
        }
    }

    public bool IsRemoveAnnotations
    {
        get => Settings.IsRemoveAnnotations;
        set
        {
            if (Settings.IsRemoveAnnotations != value)
            {
                Settings.IsRemoveAnnotations = value;
                OnPropertyChanged(nameof(IsRemoveAnnotations));
            }
        }
    }

    public bool IsCleanExifOnImages
    {
        get => Settings.IsCleanExifOnImages;
        set
        {
            if (Settings.IsCleanExifOnImages != value)
            {
                Settings.IsCleanExifOnImages = value;
                OnPropertyChanged(nameof(IsCleanExifOnImages));
            }
        }
    }

    public CleaningConditions IsCleanKeywords
    {
        get => Settings.IsCleanKeywords;
        set
        {
            if (Settings.IsCleanKeywords != value)
            {
                Settings.IsCleanKeywords = value;
                OnPropertyChanged(nameof(IsCleanKeywords));
            }
        }
    }

    public CleaningConditions IsCleanCategory
    {
        get => Settings.IsCleanCategory;
        set
        {
            if (Settings.IsCleanCategory != value)
            {
                Settings.IsCleanCategory = value;
                OnPropertyChanged(nameof(IsCleanCategory));
            }
        }
    }

    public CleaningConditions IsCleanComments
    {
        get => Settings.IsCleanComments;
        set
        {
            if (Settings.IsCleanComments != value)
            {
                Settings.IsCleanComments = value;
                OnPropertyChanged(nameof(IsCleanComments));
            }
        }
    }

    public CleaningConditions IsCleanCompany
    {
        get => Settings.IsCleanCompany;
        set
        {
            if (Settings.IsCleanCompany != value)
            {
                Settings.IsCleanCompany = value;
                OnPropertyChanged(nameof(IsCleanCompany));
            }
        }
    }

    public CleaningConditions IsCleanManager
    {
        get => Settings.IsCleanManager;
        set
        {
            if (Settings.IsCleanManager != value)
            {
                Settings.IsCleanManager = value;
                OnPropertyChanged(nameof(IsCleanManager));
            }
        }
    }

    public bool IsRemoveEmbeddedFiles
    {
        get => Settings.IsRemoveEmbeddedFiles;
        set
        {
            if (Settings.IsRemoveEmbeddedFiles != value)
            {
                Settings.IsRemoveEmbeddedFiles = value;
                OnPropertyChanged(nameof(IsRemoveEmbeddedFiles));
            }
        }
    }

    public bool IsDisableHyperlinks
    {
        get => Settings.IsDisableHyperlinks;
        set
        {
            // This setter and the next few are unguarded: every assignment writes through and
            // raises a notification.
            Settings.IsDisableHyperlinks = value;
            OnPropertyChanged(nameof(IsDisableHyperlinks));
        }
    }

    public bool IsOverrideDocumentTitle
    {
        get => Settings.IsOverrideDocumentTitle;
        set
        {
            Settings.IsOverrideDocumentTitle = value;
            OnPropertyChanged(nameof(IsOverrideDocumentTitle));
        }
    }

    public bool IsOptimizeResources
    {
        get => Settings.IsOptimizeResources;
        set
        {
            Settings.IsOptimizeResources = value;
            OnPropertyChanged(nameof(IsOptimizeResources));
        }
    }

    public string? ProducerAlt
    {
        get => Settings.ProducerAlt;
        set
        {
            // The value is passed straight to the settings, and null is accepted.
            Settings.ProducerAlt = value;
            OnPropertyChanged(nameof(ProducerAlt));
        }
    }

    /// <summary>
    /// The partial-cleaning options are shown only for MetadataCleaningTypes.PartialCleaning and
    /// collapsed for every other type.
    /// </summary>
    public Visibility PartialCleaningVisibility => MetadataCleaningType != MetadataCleaningTypes.PartialCleaning ? Visibility.Collapsed : Visibility.Visible;

    public BaseDataset SelectedRemovalDictionary
    {
        // With no dictionary stored, this falls back to the "<None>" placeholder, as Database
        // does.
        get => Settings.RemovalDictionary ?? DictionariesList.First();
        set
        {
            if (Settings.RemovalDictionary != value)
            {
                // The selection is matched by name, as in Database. A chosen item that is not a
                // Dictionary becomes null through the "as" cast.
                if (value.Name.Equals("<None>"))
                {
                    //No dictionary selected
                    Settings.RemovalDictionary = null;
                }
                else
                {
                    Settings.RemovalDictionary = value as Dictionary;
                }
                OnPropertyChanged(nameof(SelectedRemovalDictionary));
            }
        }
    }

    public BaseDataset SelectedExclusionsDictionary
    {
        // This picker uses the same DictionariesList as the removal picker, so both show the same
        // choices and the same placeholder instance.
        get => Settings.ExclusionsDictionary ?? DictionariesList.First();
        set
        {
            if (Settings.ExclusionsDictionary != value)
            {
                if (value.Name.Equals("<None>"))
                {
                    //No dictionary selected
                    Settings.ExclusionsDictionary = null;
                }
                else
                {
                    Settings.ExclusionsDictionary = value as Dictionary;
                }
                OnPropertyChanged(nameof(SelectedExclusionsDictionary));
            }
        }
    }

    public List<BaseDataset> DictionariesList
    {
        get
        {
            if (_dictionariesList == null)
            {
                _dictionariesList = DatabasesCollection.Dictionaries.ToList();
                // Here the placeholder is a Dictionary instance, and it is never stored in the
                // settings.
                _dictionariesList.Insert(0, new Dictionary() { Name = "<None>" });
            }
            return _dictionariesList;
        }
    }

    /// <summary>
    /// Sets up a fresh cancellation source and the busy flag, runs the cleaner against a
    /// one-document process built from TestFileName, and opens the output. The finally block
    /// disposes the source and clears IsBusy whether the run completes, is cancelled or fails.
    /// </summary>
    protected override void ProcessTestFile()
    {
        try
        {
            cts = new CancellationTokenSource();
            IsBusy = true;
            DateTime start = DateTime.Now;
            // Progress<T> captures the current synchronization context. SendMessage callbacks
            // raised by the cleaner are therefore posted back to that context.
            Progress<ProgressMessage> progress = new(SendMessage);

            BaseDocumentProcess documentProcess = CreateTestDocumentProcess(TestFileName);

            MetadataCleaner processor = new(progress, 0, cts.Token);

            processor.Execute(documentProcess, Settings, new FieldPopulator());

            DateTime end = DateTime.Now;
            // The int cast truncates the elapsed seconds; for example, 2.9 s is reported as 2
            // seconds.
            MessageHandler.SendMessage("Processing file completed. Process time: " + ((int)(end - start).TotalSeconds) + " seconds");

            // The file to open is taken from the first medium of the single attachment after
            // Execute has run.
            OpenOutputFile(documentProcess.Attachments[0].Media[0].FileName);
        }
        catch (OperationCanceledException)
        {
            // This handler is placed before the general one, so a cancellation produces a plain
            // message instead of an error popup.
            MessageHandler.SendMessage("Task cancelled");
        }
        catch (Exception ex)
        {
            // The popup shows only the exception message, not the stack trace.
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
        }
        finally
        {
            cts?.Dispose();
            IsBusy = false;
        }
    }

    private static BaseDocumentProcess CreateTestDocumentProcess(string fileName)
    {
        // The document is named by the file name without its directory, while the medium keeps the
        // full path.
        WorkflowDocument workflowDocument = new(Path.GetFileName(fileName), new Medium(fileName));
        // CurrentAssignedDocumentTypes shares the document's own collection. The spread gives
        // CurrentDocumentTypes a separate copy, so changes to that copy do not appear in the
        // document's list.
        return new BaseDocumentProcess()
        {
            Attachments = [workflowDocument],
            CurrentAssignedDocumentTypes = workflowDocument.DocumentTypes,
            CurrentDocumentTypes = [.. workflowDocument.DocumentTypes],
            Info = new ImportInfo(ImportObjectTypes.Ews),
            StoredSelectedWorkflow = new Brateria.Enterprise.Core.Settings.Workflow
            {
                IgnoreErrorDocuments = false
            }
        };
    }

    private static void OpenOutputFile(string fileName)
    {
        // A missing output file is skipped silently. With UseShellExecute, the shell opens an
        // existing file with the program associated with its extension.
        if (File.Exists(fileName))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = true
            });
        }
    }

}
