/*
 * Exposes a metadata-inventory settings profile to the designer's bindings and runs it on a single
 * test file. Properties read and write the MetadataInventorySettings held as the selected profile
 * and raise change notifications. The database picker uses a cached list headed by a "<None>"
 * placeholder, which maps to a null setting. ProcessTestFile builds a one-document process and
 * runs MetadataInventory on it. Instead of opening a file, it formats the metadata found on the
 * first medium into a text report sent through MessageHandler, using Append overloads that drop
 * empty values.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.MetadataInventory;
using Brateria.Enterprise.Activities.MetadataInventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using System.IO;
using System.Text;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public class MetadataInventoryViewModel : SettingsProfileViewModel
{

    private List<BaseDataset>? _databasesList;

    public MetadataInventoryViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
    {
    }

    public MetadataInventorySettings Settings
    {
        // The cast throws InvalidCastException if the selected profile is not a
        // MetadataInventorySettings, and every property below depends on it.
        get => (MetadataInventorySettings)SelectedProfile;
        set
        {
            SelectedProfile = value;
            OnPropertyChanged(nameof(Settings));
        }
    }

    public MetadataInventoryActions InventoryAction
    {
        get => Settings.InventoryAction;
        set
        {
            // The action is written and notified only when it actually changes.
            if (Settings.InventoryAction != value)
            {
                Settings.InventoryAction = value;
                OnPropertyChanged(nameof(InventoryAction));
            }
        }
    }

    public IEnumerable<KeyValuePair<string, string>> MetadataInventoryActionsList => EnumHelper.GetAllValuesAndDescriptions<MetadataInventoryActions>();

    public int MaxDegreeOfParallelism
    {
        get => Settings.MaxDegreeOfParallelism;
        set
        {
            // This setter is unguarded and writes and notifies on every assignment, with no range
            // check here.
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

    public BaseDataset Database
    {
        // With nothing stored, the getter returns the cached "<None>" placeholder, the same
        // instance the picker holds.
        get => Settings.Database ?? DatabasesList.First();
        set
        {
            if (Settings.Database != value)
            {
                // The placeholder is recognised by name. Choosing it while nothing is stored still
                // writes null and raises a notification, because null differs from the
                // placeholder.
                if (value.Name.Equals("<None>"))
                {
                    //No extraction database selected
                    Settings.Database = null;
                }
                else
                {
                    // Any chosen item that is not a RelationalDatabase is stored as null by the
                    // "as" cast.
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
                // The list is built once per view model, so databases added to DatabasesCollection
                // later do not appear.
                _databasesList = DatabasesCollection.RelationalDatabases.ToList();
                _databasesList.Insert(0, new LocalDatabase() { Name = "<None>" });
            }
            return _databasesList;
        }
    }

    public bool IsCheckPdfImages
    {
        get => Settings.IsCheckPdfImages;
        set
        {
            Settings.IsCheckPdfImages = value;
            OnPropertyChanged(nameof(IsCheckPdfImages));
        }
    }

    public bool IsExportToDatabase
    {
        get => Settings.IsExportToDatabase;
        set
        {
            Settings.IsExportToDatabase = value;
            OnPropertyChanged(nameof(IsExportToDatabase));
        }
    }

    protected override void ProcessTestFile()
    {
        try
        {
            // The source and the busy flag are released in the finally block on every path.
            cts = new CancellationTokenSource();
            IsBusy = true;
            DateTime start = DateTime.Now;
            Progress<ProgressMessage> progress = new(SendMessage);

            BaseDocumentProcess documentProcess = CreateTestDocumentProcess(TestFileName);

            MetadataInventory processor = new(progress, 0, cts.Token);

            processor.Execute(documentProcess, Settings, new FieldPopulator());

            DateTime end = DateTime.Now;
            // The int cast truncates the elapsed time to whole seconds.
            MessageHandler.SendMessage("Processing file completed. Process time: " + ((int)(end - start).TotalSeconds) + " seconds");

            // The report reads whatever Execute stored on the single attachment built below.
            WriteMetadataToOutput(documentProcess.Attachments[0]);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler and gets a plain message, not a
            // popup.
            MessageHandler.SendMessage("Task cancelled");
        }
        catch (Exception ex)
        {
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
        // CurrentAssignedDocumentTypes below shares the document's collection, while
        // CurrentDocumentTypes receives a spread copy.
        WorkflowDocument workflowDocument = new(Path.GetFileName(fileName), new Medium(fileName));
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

    /// <summary>
    /// The report order is fixed: header and file name, the standard fields, custom properties,
    /// embedded files, then each image with its nested details.
    /// </summary>
    private static void WriteMetadataToOutput(WorkflowDocument document)
    {
        DocumentMetadata? metadata = document.Media[0].Metadata;
        // Without metadata, only a short notice is sent. With metadata, the header and file lines
        // appear even when every field is empty.
        if (metadata == null)
        {
            MessageHandler.SendMessage("No metadata was found.");
            return;
        }

        StringBuilder output = new();
        output.AppendLine("Metadata inventory result");
        output.AppendLine($"File: {document.Media[0].FileName}");
        // Each call selects the Append overload by the field's declared type, and that overload
        // decides what counts as empty.
        Append(output, "Title", metadata.Title);
        Append(output, "Author", metadata.Author);
        Append(output, "Subject", metadata.Subject);
        Append(output, "Keywords", metadata.Keywords);
        Append(output, "Creator", metadata.Creator);
        Append(output, "Creator tool", metadata.CreatorTool);
        Append(output, "Producer", metadata.Producer);
        Append(output, "Creation date", metadata.CreationDate);
        Append(output, "Modification date", metadata.ModificationDate);
        Append(output, "Trapped", metadata.Trapped);
        Append(output, "XMP creator tool", metadata.XmpCreatorTool);
        Append(output, "XMP create date", metadata.XmpCreateDate);
        Append(output, "XMP modify date", metadata.XmpModifyDate);
        Append(output, "XMP metadata date", metadata.XmpMetadataDate);
        Append(output, "Document id", metadata.DocumentId);
        Append(output, "Instance id", metadata.InstanceId);
        Append(output, "DC title", metadata.TitleDc);
        Append(output, "DC creator", metadata.CreatorDc);
        Append(output, "DC language", metadata.LanguageDc);
        Append(output, "DC description", metadata.DescriptionDc);
        Append(output, "DC format", metadata.FormatDc);
        Append(output, "DC subject", metadata.SubjectDc);
        Append(output, "Alt text", metadata.AltText);
        Append(output, "XMP rights web statement", metadata.XmpRightWebStatement);
        Append(output, "Page count", metadata.PageCount);
        Append(output, "Category", metadata.Category);
        Append(output, "Last saved by", metadata.LastSavedBy);
        Append(output, "Comments", metadata.Comments);
        Append(output, "Company", metadata.Company);
        Append(output, "Manager", metadata.Manager);
        // Each line is prefixed with its key; for example, key Dept gives "Custom property: Dept:
        // ...". Blank values are dropped by the string overload.
        foreach (KeyValuePair<string, string> property in metadata.CustomProperties)
        {
            Append(output, $"Custom property: {property.Key}", property.Value);
        }
        foreach (PdfEmbeddedFile file in metadata.EmbeddedFiles)
        {
            // Embedded files are written unconditionally, one line each, even when some of their
            // fields are blank.
            output.AppendLine($"Embedded file: {file.FileName}; Mime type: {file.MimeType}; Size: {file.FileSize}; Description: {file.Description}");
        }
        foreach (PdfImageMetadata image in metadata.Images)
        {
            // The details under each image are indented with two spaces, and only metadata
            // properties with a non-blank value are listed.
            output.AppendLine($"Image: Page {image.PageNumber}, index {image.ImageIndex}, name {image.ImageName}, type {image.ImageType}");
            Append(output, "  Description", image.ImageDescription);
            Append(output, "  Alt text", image.AltText);
            foreach (MetadataProperty property in image.MetadataProperties.Where(p => !string.IsNullOrWhiteSpace(p.Value)))
            {
                output.AppendLine($"  {property.Directory} - {property.Name}: {property.Value}");
            }
        }
        // TrimEnd removes the final line break left by the last AppendLine.
        MessageHandler.SendMessage(output.ToString().TrimEnd());
    }

    private static void Append(StringBuilder output, string name, IEnumerable<string> values)
    {
        // Non-blank entries are joined with "; ", so ["a", " ", "b"] gives "a; b". If none remain,
        // the string overload receives empty text and writes nothing.
        string value = string.Join("; ", values.Where(p => !string.IsNullOrWhiteSpace(p)));
        Append(output, name, value);
    }

    private static void Append(StringBuilder output, string name, DateTime? value)
    {
        // Only a null value is skipped. The date is printed using the default DateTime format of
        // the current culture.
        if (value != null)
        {
            output.AppendLine($"{name}: {value}");
        }
    }

    private static void Append(StringBuilder output, string name, int value)
    {
        // Zero and negative values are left out, so a page count of 0 is not reported.
        if (value > 0)
        {
            output.AppendLine($"{name}: {value}");
        }
    }

    private static void Append(StringBuilder output, string name, string? value)
    {
        // Null, empty and whitespace-only values write nothing.
        if (!string.IsNullOrWhiteSpace(value))
        {
            output.AppendLine($"{name}: {value}");
        }
    }

}
