using System.Net;
using Brateria.Enterprise.Activities.Annotations;
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Scripting.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Scripting.ProjectVersioning;
using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using UglyToad.PdfPig;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The designer (014, WPF) cannot be loaded here; its jobs are followed to the library calls that do their work, and these
/// tests make those calls as the designer's view models make them.
/// </summary>
[Collection("core engine")]
public class DesignerJobsTests : IDisposable
{
    private readonly (ExecutingAssembly, Guid, string, string) _global = (Global.ExecutingAssembly, Global.LoadedConfigId, Global.LoadedProjectFolder, Global.StructureLogFolder);
    private readonly string? _settingsKey = Environment.GetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY");

    public DesignerJobsTests()
    {
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", "test-settings-key");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY", _settingsKey);
        (Global.ExecutingAssembly, Global.LoadedConfigId, Global.LoadedProjectFolder, Global.StructureLogFolder) = _global;
        Global.ServiceIndexOverride = null;
    }

    /// <summary>
    /// MainViewModel.ActivateConfig: the project row CheckConfigConflicts adds for a project the database does not know yet,
    /// then ReportDataHandler.SynchronizeDatabase; with this machine's service mapped to the project, the Core service's
    /// lookup (CoreSettings.GetActivatedConfigFileName) and the designer's start (the same call, as the designer) find the
    /// file; with no service mapped, the designer's start gets no file, and takes its most recent one.
    /// </summary>
    [Fact]
    public void TheProjectTheDesignerActivatesIsTheOneTheCoreServiceAndTheDesignerStartLoad()
    {
        var connection = TestDatabase.NewConnectionString("designer");
        var folder = Path.Combine(TestPdf.NewFolder(), "Invoices");
        Directory.CreateDirectory(folder);
        var configFile = Path.Combine(folder, "Invoices.ocf");
        Global.ExecutingAssembly = ExecutingAssembly.Designer;
        var settings = RulesflowTests.NewProject();
        settings.DataBaseSettings.ConnectionString = connection;
        settings.SaveToXml(configFile);
        var projectId = Global.LoadedConfigId = Guid.NewGuid();
        Global.LoadedProjectFolder = folder;

        using (var db = new SqlDbContext { ConnString = connection })
        {
            db.Projects.Add(new Projects { ProjectGuid = projectId, Path = folder, Name = "Invoices", IsActive = true });
            db.SaveChanges();
        }
        new ReportDataHandler().SynchronizeDatabase(settings, addService: true);

        Assert.Equal("", new CoreSettings().GetActivatedConfigFileName(connection, ServiceTypes.Unknown));

        using (var db = new SqlDbContext { ConnString = connection })
        {
            db.Services.Add(new Services(ServiceTypes.Process)
            {
                ServerGuid = Guid.NewGuid(),
                HostName = Dns.GetHostName().Length <= 15 ? Environment.MachineName : Dns.GetHostName(),
                ServiceIndex = 1,
                ActivatedProject = db.Projects.Single(p => p.ProjectGuid == projectId),
            });
            db.SaveChanges();
            Assert.True(db.Projects.Single(p => p.ProjectGuid == projectId).IsActive);
        }

        Assert.Equal(configFile, new CoreSettings().GetActivatedConfigFileName(connection, ServiceTypes.Unknown));
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        Global.ServiceIndexOverride = 1;
        Assert.Equal(configFile, new CoreSettings().GetActivatedConfigFileName(connection));
    }

    /// <summary>
    /// ValidationEditorDialogViewModel.PreviewSave: the sample batch for the form being designed (documents of one, two and
    /// many pages, each with the form's document fields and its document types field, the batch fields), checked by the
    /// validator and written to temp/validationpreview.json; the validation preview (018 ValidationBatchViewModel.LoadBatch)
    /// reads it back with the form's profile and the documents it shows.
    /// </summary>
    [Fact]
    public void TheValidationPreviewReadsTheSampleBatchTheFormEditorWrites()
    {
        var projectFolder = TestPdf.NewFolder();
        var settings = new ValidationSettings { Name = "Invoice form" };
        settings.DocumentValFields.Add(new ValidationField { Name = "InvoiceNumber" });
        settings.BatchValFields.Add(new ValidationField { Name = "Supplier" });

        var docProcess = new BaseDocumentProcess { ExternalActivitySettingsId = settings.Id, ExternalActivitySettings = settings };
        docProcess.CurrentAssignedDocumentTypes = docProcess.AssignableDocumentTypes;
        foreach (var pages in new[] { 2, 1, 17 })
        {
            var document = new WorkflowDocument("Doc" + pages, "samplepage1.jpg");
            for (var i = 0; i < pages; i++)
                document.Media[0].ValidationPages.Add(new ValidationPage($"samplepage{i % 2 + 1}.jpg", 0) { Thumbnail = "samplepage1_min.jpg", Index = i });
            document.Media[0].PageCount = pages;
            docProcess.Attachments.Add(document);
        }
        foreach (var document in docProcess.CurrentExportDocuments)
        {
            foreach (var name in settings.DocumentValFields.Select(f => f.Name).Append("DOCUMENTTYPES"))
            {
                var result = new ExtractionResult { ExtractionField = new ExtractionField { Name = name } };
                result.Alternatives.Add(new Alternative { Value = "", IsValidationModified = true });
                document.ExtractionResults.Results.Add(result);
            }
        }
        docProcess.ExtractionResults = new ExtractionResults();
        var batchField = new ExtractionResult { ExtractionField = new ExtractionField { Name = "Supplier" } };
        batchField.Alternatives.Add(new Alternative { Value = "" });
        docProcess.ExtractionResults.Results.Add(batchField);
        var validator = new Validator(new Progress<ProgressMessage>(), 0, CancellationToken.None);
        foreach (var document in docProcess.Attachments)
            validator.ValidateFields(settings, document.ExtractionResults, document, settings.DocumentValFields, false, docProcess);
        docProcess.StoredProfiles.Add(settings);
        Directory.CreateDirectory(Path.Combine(projectFolder, "temp"));
        Crypto.SerializeDocProcess(Path.Combine(projectFolder, "temp", "validationpreview.json"), docProcess);

        var preview = Crypto.DeserializeDocProcess<BaseDocumentProcess>(Path.Combine(projectFolder, "temp", "validationpreview.json"));
        var form = (preview.ExternalActivitySettings ?? preview.StoredProfiles.First(p => p.Id == preview.ExternalActivitySettingsId)) as ValidationSettings;

        Assert.NotNull(form);
        Assert.Equal("Invoice form", form.Name);
        Assert.Equal(new[] { "InvoiceNumber" }, form.DocumentValFields.Select(f => f.Name));
        Assert.Equal(new[] { 2, 1, 17 }, preview.CurrentExportDocuments.Select(d => d.Media[0].ValidationPages.Count));
        Assert.All(preview.CurrentExportDocuments, d => Assert.Equal(new[] { "InvoiceNumber", "DOCUMENTTYPES" }, d.ExtractionResults.Results.Select(r => r.ExtractionField.Name)));
        Assert.Equal("Supplier", Assert.Single(preview.ExtractionResults.Results).ExtractionField.Name);
    }

    /// <summary>
    /// MainViewModel.ShowProjectVersionsDialog and RestoreProjectVersion: a version saved as SaveProjectVersionSafe saves it,
    /// listed by LoadIndex, compared with the changed project file and restored over it.
    /// </summary>
    [Fact]
    public void ARestoredProjectVersionGivesBackTheSavedProjectFile()
    {
        var (folder, configFile, service) = ProjectWithASavedVersion(null);
        File.WriteAllText(configFile, "<Configuration><Version>2</Version></Configuration>");

        var version = Assert.Single(service.LoadIndex(folder).Versions);
        Assert.True(service.CompareWithCurrent(folder, configFile, version.VersionId).OcfChanged);
        var restored = service.RestoreVersion(folder, version.VersionId);

        Assert.Equal(configFile, restored.ConfigFile);
        Assert.Contains("<Version>1</Version>", File.ReadAllText(configFile));
    }

    /// <summary>
    /// RestoreProjectVersion of a version listed by an older release, whose entry has the scripting hash but no snapshot path:
    /// the scripts of its snapshot come back with the project file.
    /// </summary>
    [Fact]
    public void ARestoredProjectVersionOfAnOlderReleaseGivesBackItsScripts()
    {
        var (folder, _, service) = ProjectWithASavedVersion("public class Invoice { }");
        var script = Path.Combine(folder, "Scripting", "Invoice.cs");
        var indexFile = Path.Combine(folder, ProjectVersioningService.BackupFolderName, ProjectVersioningService.IndexFileName);
        File.WriteAllText(indexFile, File.ReadAllText(indexFile).Replace("\"ScriptingSnapshotRelativePath\"", "\"OlderReleaseField\""));
        File.WriteAllText(script, "public class Invoice { public int Changed; }");

        var restored = service.RestoreVersion(folder, Assert.Single(service.LoadIndex(folder).Versions).VersionId);

        Assert.True(restored.ScriptingRestored);
        Assert.Equal("public class Invoice { }", File.ReadAllText(script));
    }

    /// <summary>A project folder whose project file (and script Invoice.cs, where given) is saved once as a version.</summary>
    private static (string Folder, string ConfigFile, ProjectVersioningService Service) ProjectWithASavedVersion(string? script)
    {
        var folder = Path.Combine(TestPdf.NewFolder(), "Invoices");
        Directory.CreateDirectory(Path.Combine(folder, "Scripting"));
        if (script != null)
        {
            File.WriteAllText(Path.Combine(folder, "Scripting", "Invoice.cs"), script);
        }
        var configFile = Path.Combine(folder, "Invoices.ocf");
        File.WriteAllText(configFile, "<Configuration><Version>1</Version></Configuration>");
        var service = new ProjectVersioningService();
        service.SaveVersion(new ProjectVersionRequest
        {
            ProjectFolder = folder,
            ConfigFile = configFile,
            ConfigId = Guid.NewGuid().ToString(),
            BuildStatus = "Succeeded",
            ApplicationVersion = "6.0.0",
            UserName = "designer",
        });
        return (folder, configFile, service);
    }

    /// <summary>
    /// ConfigurationFileUpgrade.Upgrade: a project file that states the minimum version in three parts (5.1.7) passes the
    /// version check of the staged copy's load (CoreSettings.LoadFromXml, optional, as the designer).
    /// </summary>
    [Fact]
    public void AProjectFileOfTheMinimumVersionInThreePartsLoadsForTheUpgrade()
    {
        var configFile = Path.Combine(TestPdf.NewFolder(), "Invoices.ocf");
        Global.ExecutingAssembly = ExecutingAssembly.Designer;
        RulesflowTests.NewProject().SaveToXml(configFile);
        var version = typeof(CoreSettings).Assembly.GetName().Version!.ToString();
        File.WriteAllText(configFile, File.ReadAllText(configFile).Replace($"Version=\"{version}\"", "Version=\"5.1.7\""));

        Assert.Null(Record.Exception(() => new CoreSettings().LoadFromXml(configFile, true, true)));
    }

    /// <summary>
    /// LicenseViewModel.RefreshLicenseFile: an add-on licence is merged into the activated licence (its add-ons, servers and
    /// volumes, counted in the totals and what is available); the licence page charts the day's counts that IncrementVolume
    /// keeps as documents and processes are counted against the yearly volume first.
    /// </summary>
    [Fact]
    public void AnAddOnLicenceJoinsTheActivatedLicenceAndItsUseIsCountedPerDay()
    {
        var licence = new License { DocTotalVolumeOneTime = 10, DocTotalVolumeAvailableOneTime = 10, ProcessUnlimited = true };
        licence.Addons.Add(Addons.Classifier);
        var addon = new License { IsAddonLicense = true };
        addon.Addons.AddRange(new[] { Addons.Classifier, Addons.AbbyyBase });
        addon.Volumes.Add(new LicenseVolume { Id = Guid.NewGuid(), DocYearlyCount = 5 });

        licence.MergeLicenseFile(addon);
        licence.MergeLicenseFile(addon);
        Assert.True(licence.IncrementVolume(7, 3));

        Assert.Equal(new[] { Addons.Classifier, Addons.AbbyyBase }, licence.Addons);
        Assert.Equal((5, 5, 0), (licence.DocTotalVolumeYearly, licence.DocTotalVolumeUsedYearly, licence.DocTotalVolumeAvailableYearly));
        Assert.Equal((2, 8), (licence.DocTotalVolumeUsedOneTime, licence.DocTotalVolumeAvailableOneTime));
        var today = Assert.Single(licence.CountersImport);
        Assert.Equal((DateTime.Now.ToString("yyyy-MM-dd"), 2, 5, 3), (today.Date, today.DocCountOneTime, today.DocCountYearlyStats, today.ProcessCountOneTime));
        Assert.True(licence.ValidateDesigner(false));
        licence.ExpirationDate = DateTime.Now.AddDays(-1);
        Assert.False(licence.ValidateDesigner(false));
    }

    /// <summary>
    /// SeparatorSheetsDialogViewModel.GenerateSeparator: the separator sheet of a document type, its barcode read back from
    /// the page as a scanned separator is read.
    /// </summary>
    [Fact]
    public void ASeparatorSheetCarriesTheDocumentTypeAndItsBarcode()
    {
        var file = Path.Combine(TestPdf.NewFolder(), "separator.pdf");

        new SeparatorSheetGenerator().GenerateSeparator(AnnotationBarcodeTypes.Qr, "SEP-INVOICE", "Invoice", file);

        using (var pdf = PdfDocument.Open(file))
            Assert.Contains("Invoice", pdf.GetPage(1).Text);
        Assert.Equal("SEP-INVOICE", AnnotationTests.ReadBarcode(file));
    }

    /// <summary>
    /// BaseConfigurationViewModel.ApplyMigrationFile: a migration file moves the project to another machine, a bracketed
    /// item giving a value of its own name (the log folder), a plain item replacing text in every value migrated (the
    /// working folder the page shows); a bracketed name that is no migration property refuses the whole file.
    /// </summary>
    [Fact]
    public void AMigrationFileGivesTheProjectTheFoldersOfAnotherMachine()
    {
        var folder = TestPdf.NewFolder();
        var settings = RulesflowTests.NewProject();
        settings.FolderSettings.TempFolder = "/old/brateria/Work";
        settings.LoggingSettings.LogFolder = "/old/brateria/Logs";
        var migrationFile = Path.Combine(folder, "migration.xml");
        File.WriteAllText(migrationFile, """
            <ConfigMigration><Items>
              <ConfigMigrationItem><SearchText>[LogFolder]</SearchText><ReplaceText>/var/log/brateria</ReplaceText></ConfigMigrationItem>
              <ConfigMigrationItem><SearchText>/old/</SearchText><ReplaceText>/srv/</ReplaceText></ConfigMigrationItem>
            </Items></ConfigMigration>
            """);

        settings.ApplyMigrationFile(migrationFile);

        Assert.Equal(("/srv/brateria/Work", "/var/log/brateria"), (settings.FolderSettings.TempFolder, settings.LoggingSettings.LogFolder));
        File.WriteAllText(migrationFile, "<ConfigMigration><Items><ConfigMigrationItem><SearchText>[WorkFolder]</SearchText><ReplaceText>x</ReplaceText></ConfigMigrationItem></Items></ConfigMigration>");
        Assert.Contains("'workfolder'", Assert.Throws<MigrationException>(() => settings.ApplyMigrationFile(migrationFile)).Message);
        Assert.Equal("/srv/brateria/Work", settings.FolderSettings.TempFolder);
    }

    /// <summary>
    /// BaseConfigurationViewModel.PurgeNow with archived files and messages: ReportDataHandler.PurgeArchivedFiles deletes
    /// the archived documents, original pages and message of the batches that started before the purge months, and keeps
    /// those of a recent batch. (The database purge beside it stays behind its licence gate.)
    /// </summary>
    [Fact]
    public void ThePurgeDeletesTheArchivedFilesOfTheBatchesBeforeThePurgeMonths()
    {
        var connection = TestDatabase.NewConnectionString("purge");
        var folder = TestPdf.NewFolder();
        string Archived(string name) { var file = Path.Combine(folder, name); File.WriteAllText(file, name); return file; }
        using (var db = new SqlDbContext { ConnString = connection })
        {
            foreach (var (id, name, months) in new[] { (1, "old", -7), (2, "recent", -1) })
            {
                var document = new PluginDocStruct { ArchivedOrgPage = Archived(name + "-page.pdf") };
                document.ArchivedImpPages.Add(new ArchivedDocStruct { ArchivedDoc = Archived(name + "-doc.pdf") });
                var batch = new PluginBatchStruct { ArchivedMessageFileName = Archived(name + ".eml") };
                batch.StatsExportDocs.Add(document);
                var process = new StatsProcess { Id = id, StartProcessTime = DateTime.Now.AddMonths(months), ProcessTagDescription = name };
                process.StatsExportBatches.Add(batch);
                db.StatsProcesses.Add(process);
            }
            db.SaveChanges();
        }
        var purge = new ArchivePurgeSettings { IsPurgeArchivedFiles = true, IsPurgeArchivedMessage = true, PurgeMonths = 6 };
        var history = new PurgeHistory();

        var purged = new ReportDataHandler(null, new Progress<ProgressMessage>(), CancellationToken.None)
            .PurgeArchivedFiles(new DataBaseSettings { ConnectionString = connection }, 0, purge, history);

        Assert.Equal((3, true, 3), (purged, history.PurgeSuccess, history.FilesPurged));
        Assert.Equal(new[] { "recent-doc.pdf", "recent-page.pdf", "recent.eml" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// The purge of a batch process from before the purge months that was exported in two batches: the original pages and
    /// the message of each batch are deleted.
    /// </summary>
    [Fact]
    public void ThePurgeDeletesTheArchivedFilesOfEveryExportBatchOfAnOldProcess()
    {
        var connection = TestDatabase.NewConnectionString("purge");
        var folder = TestPdf.NewFolder();
        string Archived(string name) { var file = Path.Combine(folder, name); File.WriteAllText(file, name); return file; }
        using (var db = new SqlDbContext { ConnString = connection })
        {
            var process = new StatsProcess { Id = 1, StartProcessTime = DateTime.Now.AddMonths(-7), ProcessTagDescription = "old" };
            foreach (var name in new[] { "first", "second" })
            {
                var batch = new PluginBatchStruct { ArchivedMessageFileName = Archived(name + ".eml") };
                batch.StatsExportDocs.Add(new PluginDocStruct { ArchivedOrgPage = Archived(name + "-page.pdf") });
                process.StatsExportBatches.Add(batch);
            }
            db.StatsProcesses.Add(process);
            db.SaveChanges();
        }
        var purge = new ArchivePurgeSettings { IsPurgeArchivedFiles = true, IsPurgeArchivedMessage = true, PurgeMonths = 6 };

        var purged = new ReportDataHandler(null, new Progress<ProgressMessage>(), CancellationToken.None)
            .PurgeArchivedFiles(new DataBaseSettings { ConnectionString = connection }, 0, purge, new PurgeHistory());

        Assert.Equal(4, purged);
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>
    /// ScriptingViewModel.NewScript, RenameScript and RemoveScript: a script made from its type's template, renamed with its
    /// class and removed through ScriptHandler, listed by GetClassesFromFolder as the page lists them; the project saved
    /// and built holds the renamed script's file alone.
    /// </summary>
    [Fact]
    public void AScriptMadeRenamedAndRemovedOnTheScriptingPageLeavesTheProjectBuilding()
    {
        Assert.True(ScriptTypeRegistry.TryGetByScriptType(ScriptTypes.ActivityScript, out var type));
        var folder = ScriptTests.BuildScriptProject(Guid.NewGuid(), () =>
        {
            ScriptHandler.DocumentLoadNoReturn("Stamp", type.FolderName, type.DefaultName);
            ScriptHandler.DocumentLoadNoReturn("Unused", type.FolderName, type.DefaultName);
            ScriptHandler.UpdateDocumentName("Stamp", "StampBatch", type.FolderName);
            ScriptHandler.DocumentRemove("Unused", type.FolderName);

            Assert.Equal(new[] { "StampBatch" }, ScriptHandler.GetClassesFromFolder(type.FolderName).Where(n => n != type.DefaultName));
            Assert.Contains("class StampBatch", ScriptHandler.DocumentLoadAndGetText("StampBatch", type.FolderName, ""));
        });

        var scripts = Directory.GetFiles(Path.Combine(folder, "Scripting"), "*.cs", SearchOption.AllDirectories).Select(Path.GetFileName).ToList();
        Assert.Contains("StampBatch.cs", scripts);
        Assert.DoesNotContain("Stamp.cs", scripts);
        Assert.DoesNotContain("Unused.cs", scripts);
    }

    /// <summary>
    /// LoggingViewModel.ShowStructureLog: with structure logging on in the project, the engine's steps append the batch
    /// to &lt;process id&gt;.obl (ActivityContainer.LogBatchStructure), and the structure log dialog reads it back as it does
    /// (BrateriaJsonSerializer, compact with type names), one step per activity with its documents and fields.
    /// </summary>
    [Fact]
    public void TheStructureLogTheEngineWritesIsReadBackStepByStepAsTheDesignerShowsIt()
    {
        var folder = TestPdf.NewFolder();
        var configFile = Path.Combine(folder, "Invoices.ocf");
        var settings = RulesflowTests.NewProject();
        settings.LoggingSettings.StructureLogEnabled = true;
        settings.LoggingSettings.StructureLogFolder = Directory.CreateDirectory(Path.Combine(folder, "Structure")).FullName;
        settings.SaveToXml(configFile);
        Global.StructureLogFolder = null;
        new CoreSettings().LoadFromXml(configFile, true);

        var batch = new BaseDocumentProcess();
        batch.Attachments.Add(new WorkflowDocument("Invoice1", "invoice1.pdf"));
        var field = new ExtractionResult { ExtractionField = new ExtractionField { Name = "InvoiceNumber" } };
        field.Alternatives.Add(new Alternative { Value = "2024-0042" });
        batch.ExtractionResults = new ExtractionResults();
        batch.ExtractionResults.Results.Add(field);
        ActivityContainer.LogBatchStructure(batch, 42, new Progress<ProgressMessage>(), "Convert", ActivityTypes.Conversion, "PDF");
        ActivityContainer.LogBatchStructure(batch, 42, new Progress<ProgressMessage>(), "Extract", ActivityTypes.Extraction, "Invoice");

        using var reader = new Newtonsoft.Json.JsonTextReader(new StreamReader(Path.Combine(settings.LoggingSettings.StructureLogFolder, "42.obl")));
        var log = BrateriaJsonSerializer.CreateCompact(Newtonsoft.Json.TypeNameHandling.Auto).Deserialize<StructureLog>(reader);

        Assert.Equal(new[] { ("Convert", ActivityTypes.Conversion, "PDF"), ("Extract", ActivityTypes.Extraction, "Invoice") },
            log.Items.Select(i => (i.ActivityName, i.ActivityType, i.ProfileName)));
        Assert.Equal("Invoice1", Assert.Single(log.Items[1].Documents).OriginalFileName);
        Assert.Equal("2024-0042", Assert.Single(log.Items[1].ExtractionResults.Results).Alternatives[0].Value);
    }
}
