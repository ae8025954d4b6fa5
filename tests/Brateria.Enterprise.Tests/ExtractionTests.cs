using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The locators are run from LocatorsCollection, whose database locators lose their results when the validation, zone selection
/// or document review step leaves a batch for the portal; so these tests share a collection with those steps' tests.
/// </summary>
[Collection("environment")]
public class ExtractionTests
{
    /// <summary>
    /// Datasets keyed by their Id, read by the DatabaseLocator and Pattern lookups below; writes
    /// take a lock on the map because it is static and shared by every test in the class.
    /// </summary>
    private static readonly Dictionary<Guid, BaseDataset> Databases = new();

    /// <summary>
    /// Runs once, before the first test of the class, and adds one handler to each static lookup;
    /// OCR settings come back as a default OcrSettings, and image cleanup, OMR and OCR zone
    /// settings as null.
    /// </summary>
    static ExtractionTests()
    {
        FormatLocator.GetExtractionOcrSettings += _ => new OcrSettings();
        // An id that no test registered gives null, as GetValueOrDefault returns the default for a
        // missing key.
        DatabaseLocator.GetDatabaseSettings += id => Databases.GetValueOrDefault(id);
        ZoneLocator.GetImageCleanupAdvancedSettings += _ => null;
        ZoneLocatorOmrField.GetOmrSettings += _ => null;
        ZoneLocatorRegField.GetOcrZoneSettings += _ => null;
        Pattern.GetDictionarySettings += id => Databases.GetValueOrDefault(id);
    }

    /// <summary>A local CSV database of customers, searched by code, and its locator.</summary>
    private static DatabaseLocator CustomerLocator(string folder)
    {
        var csv = Path.Combine(folder, "customers.csv");
        // Semicolon-separated, with a header row and two records; each call overwrites
        // customers.csv in the given folder.
        File.WriteAllText(csv, "Code;Name;City\nK-1001;Bakker BV;Utrecht\nK-1002;Jansen en Zn;Delft\n");
        // ConnectionString holds the CSV path here, and SelectedColumns follow the header order.
        var database = new LocalDatabase { Id = Guid.NewGuid(), Name = "Customers", ConnectionString = csv, SelectedColumns = { "Code", "Name", "City" } };
        // One field setting per selected column, with no substitutions.
        database.FieldSettings.AddRange(database.SelectedColumns.Select(c => (ILocalDatabaseField)new LocalDatabaseField { Name = c }));
        lock (Databases) Databases[database.Id] = database;
        var locator = new DatabaseLocator { Id = Guid.NewGuid(), Name = "Customer", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly, DatabaseId = database.Id };
        // The fields are generated from the database columns in order, so Fields[1] and Fields[2]
        // below are Name and City.
        locator.GenerateFields();
        // Clearing IsSearch on Name and City leaves Code as the only search column, so a record
        // matches only when its code is in the text.
        locator.Fields[1].IsSearch = false;
        locator.Fields[2].IsSearch = false;
        return locator;
    }

    /// <summary>A format locator of one pattern on the existing text layer, added to LocatorsCollection.</summary>
    private static FormatLocator TextLocator(string name, string pattern)
    {
        var locator = new FormatLocator { Id = Guid.NewGuid(), Name = name, LocatorOcrType = LocatorOcrTypes.ExistingTextOnly };
        // A new FormatLocator already has a first pattern, which is the one these tests set.
        locator.Patterns[0].SearchPattern = pattern;
        locator.Patterns[0].IgnoreSpaces = false;
        // The locator is registered so that an ExtractionField naming its Id can find it; the lock
        // guards the shared list.
        lock (LocatorsCollection.FormatLocators) LocatorsCollection.FormatLocators.Add(locator);
        return locator;
    }

    /// <summary>
    /// Each letter gets a fresh GUID file name, so several letters can share one folder, while the
    /// document's own name is always letter.pdf.
    /// </summary>
    private static WorkflowDocument Letter(string folder, string text) =>
        new("letter.pdf", TestPdf.Write(Path.Combine(folder, Guid.NewGuid() + ".pdf"), text));

    /// <summary>A batch of the one document, whose document types are the ones the batch may assign.</summary>
    private static BaseDocumentProcess BatchOf(WorkflowDocument document)
    {
        var batch = new BaseDocumentProcess { Attachments = { document } };
        // The document's types become both the types the batch may assign and the ones it has
        // assigned.
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        return batch;
    }

    [Fact]
    public void ADatabaseLocatorFindsOnlyTheRecordWhoseSearchColumnIsInTheText()
    {
        var folder = TestPdf.NewFolder();
        var locator = CustomerLocator(folder);

        locator.Execute(null, new List<WorkflowDocument> { Letter(folder, "Klantnummer K-1002, factuur") }, 1, new Progress<ProgressMessage>(), CancellationToken.None);
        // A result's field keys hold the matched record's values in column order: the code from
        // the text, then the name and city from the CSV.
        Assert.Equal(new[] { "K-1002", "Jansen en Zn", "Delft" }, Assert.Single(locator.Results).Fields.Select(f => f.Key));

        // K-1003 is not in the CSV, so this run leaves no results, even though the previous run on
        // the same locator had one.
        locator.Execute(null, new List<WorkflowDocument> { Letter(folder, "Klantnummer K-1003, factuur") }, 1, new Progress<ProgressMessage>(), CancellationToken.None);
        Assert.Empty(locator.Results);

        // Stopping at the first hit leaves the second letter unsearched.
        locator.Execute(null, new List<WorkflowDocument> { Letter(folder, "Klantnummer K-1001"), Letter(folder, "Klantnummer K-1002") }, 1, new Progress<ProgressMessage>(), CancellationToken.None, stopOnFirst: true);
        // Both letters hold a known code, but only the first one's record is returned.
        Assert.Equal("K-1001", Assert.Single(locator.Results).Fields[0].Key);
    }

    [Fact]
    public void ADatabaseLocatorReadsALatin1DatabaseWithItsAccents()
    {
        var folder = TestPdf.NewFolder();
        var locator = CustomerLocator(folder);
        // This replaces the CSV written by CustomerLocator with Latin-1 bytes after the locator is
        // built, so the file is read when the locator runs, and the accented values must come back
        // decoded.
        File.WriteAllText(Path.Combine(folder, "customers.csv"), "Code;Name;City\nK-1003;Müller & Søn;Zürich\n", System.Text.Encoding.Latin1);

        locator.Execute(null, new List<WorkflowDocument> { Letter(folder, "Klantnummer K-1003, factuur") }, 1, new Progress<ProgressMessage>(), CancellationToken.None);

        Assert.Equal(new[] { "K-1003", "Müller & Søn", "Zürich" }, Assert.Single(locator.Results).Fields.Select(f => f.Key));
    }

    [Fact]
    public void ADatabaseLocatorFieldWhoseNameIsQuotedKeepsItsColumnWhenValidatedAndRegenerated()
    {
        var locator = CustomerLocator(TestPdf.NewFolder());
        // The quotes are part of the field name, and neither Validate nor GenerateFields may strip
        // them or drop the field.
        locator.Fields[2].Name = "\"City\"";

        locator.Validate();
        Assert.Equal(new[] { "Code", "Name", "\"City\"" }, locator.Fields.Select(f => f.Name));
        locator.GenerateFields();
        Assert.Equal(new[] { "Code", "Name", "\"City\"" }, locator.Fields.Select(f => f.Name));
    }

    [Fact]
    public void ExtractionFillsTheFieldsOfAWorkflowDocumentFromAFormatAndADatabaseLocator()
    {
        var folder = TestPdf.NewFolder();
        var invoiceNumber = TextLocator("Invoice number", @"\d{4}-\d{4}");
        var customer = CustomerLocator(folder);
        // CustomerLocator does not register the database locator itself, so it is added here for
        // the Extractor to find by Id.
        lock (LocatorsCollection.DatabaseLocators) LocatorsCollection.DatabaseLocators.Add(customer);
        var settings = new ExtractionSettings { Name = "Invoice" };
        settings.ExtractionFields.Add(new ExtractionField { Name = "InvoiceNumber", SearchType = SearchTypes.Format, LocatorId = invoiceNumber.Id, MaxAlternatives = 1 });
        // Two fields share one database locator and each picks its column by LocatorFieldId:
        // Fields[1] is Name and Fields[2] is City.
        settings.ExtractionFields.Add(new ExtractionField { Name = "Customer", SearchType = SearchTypes.SearchDatabase, LocatorId = customer.Id, LocatorFieldId = customer.Fields[1].Id, MaxAlternatives = 1 });
        settings.ExtractionFields.Add(new ExtractionField { Name = "City", SearchType = SearchTypes.SearchDatabase, LocatorId = customer.Id, LocatorFieldId = customer.Fields[2].Id, MaxAlternatives = 1 });
        var document = Letter(folder, "Factuur 2024-0042 klantnummer K-1002");

        // IgnoreScripts is set and no third argument is passed, so only the locators fill the
        // fields.
        new Extractor(new Progress<ProgressMessage>(), 1, CancellationToken.None) { IgnoreScripts = true }.Execute(BatchOf(document), settings, null);

        // The results follow the order of the fields in the settings, and both database fields
        // come from the one K-1002 record.
        Assert.Equal(new[] { "2024-0042", "Jansen en Zn", "Delft" }, document.ExtractionResults.Results.Select(r => r.Value));
    }

    [Fact]
    public void AFormatLocatorTestedOnAFileAsTheDesignerDoesIsValidatedAndFindsItsValueWithItsPlace()
    {
        var folder = TestPdf.NewFolder();
        var locator = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly, OcrSettingsId = Guid.NewGuid() };
        // The unbalanced parenthesis makes Validate report an error starting with "Invalid
        // pattern".
        locator.Patterns[0].SearchPattern = @"(\d{4}-\d{4}";
        Assert.Contains(locator.Validate(), r => r.ErrString.StartsWith("Invalid pattern"));
        locator.Patterns[0].SearchPattern = @"\d{4}-\d{4}";
        locator.Patterns[0].IgnoreSpaces = false;
        // The two strings are written as two pieces of text, and the number is in the second; the
        // assertion below expects it on PageIndex 1.
        var file = TestPdf.Write(Path.Combine(folder, "scan.pdf"), "Factuur", "Factuurnummer 2024-0042");
        var document = new WorkflowDocument(Path.GetFileName(file), file);

        Assert.Empty(locator.Validate());
        var found = Assert.Single(locator.Execute(null, new List<WorkflowDocument> { document }, 0, new Progress<ProgressMessage>(), CancellationToken.None));

        Assert.Equal(("2024-0042", 1), (found.Value, found.Line.PageIndex));
        // The hit carries a line with a non-empty width and height, not only its text.
        Assert.True(found.Line.Width > 0 && found.Line.Height > 0);
    }

    [Fact]
    public void AFormatLocatorCancelledWhileIgnoringItsPageRestrictionsKeepsThemForItsNextRun()
    {
        var folder = TestPdf.NewFolder();
        var locator = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly, OcrSettingsId = Guid.NewGuid() };
        locator.Patterns[0].SearchPattern = @"\d{4}-\d{4}";
        locator.Patterns[0].IgnoreSpaces = false;
        // The search is limited to page "1", which is not the page that holds the number, so a
        // normal run finds nothing.
        locator.Region.SearchablePages = "1";
        var file = TestPdf.Write(Path.Combine(folder, "scan.pdf"), "Factuur", "Factuurnummer 2024-0042");
        var documents = new List<WorkflowDocument> { new(Path.GetFileName(file), file) };

        // The token is cancelled before the call, so this run, made with the extra true argument,
        // ends with OperationCanceledException; the page restriction it set aside must come back
        // afterwards.
        Assert.ThrowsAny<OperationCanceledException>(() => locator.Execute(null, documents, 0, new Progress<ProgressMessage>(), new CancellationToken(true), true));

        // If the restriction had been left lifted, this run would find 2024-0042.
        Assert.Empty(locator.Execute(null, documents, 0, new Progress<ProgressMessage>(), CancellationToken.None));
    }

    [Fact]
    public void AFunctionFileConditionOfOnlyANegatedGroupMatchesTextWithoutTheTerm()
    {
        var folder = TestPdf.NewFolder();
        // The file name without its extension, "Reminder", becomes the result Type, and its only
        // condition is the negated group !(betaald).
        File.WriteAllText(Path.Combine(folder, "Reminder.txt"), "!(betaald)\n");
        var locator = new FunctionFileLocator { Id = Guid.NewGuid(), Name = "Letters", RootFolder = folder };

        // The text does not contain "betaald", so the negated group matches and one result is
        // expected.
        locator.Execute(new List<string> { "Wij hebben uw betaling nog niet ontvangen" }, null, 1, new Progress<ProgressMessage>(), CancellationToken.None);
        Assert.Equal("Reminder", Assert.Single(locator.Results).Type);

        // The text contains the term, so the condition fails and the results are empty.
        locator.Execute(new List<string> { "De factuur is betaald" }, null, 1, new Progress<ProgressMessage>(), CancellationToken.None);
        Assert.Empty(locator.Results);
    }

    [Fact]
    public void ATableFieldTakingItsSecondHitGivesAnEmptyCellForARowWithOneHit()
    {
        var folder = TestPdf.NewFolder();
        // The table runs from the "Omschrijving" line to the "Totaal" line, and each line item
        // starts at an "Artikel" line.
        var table = new TableLocator { Id = Guid.NewGuid(), Name = "Lines", LocatorTableStart = TextLocator("Start", "Omschrijving"), LocatorTableEnd = TextLocator("End", "Totaal"), LocatorLineItemStart = TextLocator("Line", "Artikel") };
        // With MaxAlternatives 2 and AlternativeIndex 2, each row takes its second amount hit, if
        // it has one.
        var amounts = new TableLocatorField { Name = "Amounts", Locator = TextLocator("Amount", @"\d+,\d\d"), MaxAlternatives = 2, AlternativeIndex = 2 };
        table.TableLocatorFields.Add(amounts);
        // One page with a line each, 30 points apart.
        var file = TestPdf.Write(Path.Combine(folder, "invoice.pdf"), string.Join(") Tj 0 -30 Td (", "Omschrijving", "Artikel 10,00 12,10", "Artikel 5,00", "Totaal"));

        // Row 1, "Artikel 10,00 12,10", has two hits and gives 12,10; row 2, "Artikel 5,00", has
        // one hit and gives a null cell instead of being dropped.
        table.Execute(null, new List<WorkflowDocument> { new(Path.GetFileName(file), file) }, 1, new Progress<ProgressMessage>(), CancellationToken.None);

        Assert.Equal(new[] { "12,10", null }, amounts.Results.Select(r => r.Value));
    }

    [Fact]
    public void TheZonesOfTheTemplateDesignerAreSavedWithTheirLocator()
    {
        var locator = new ZoneLocator { Id = Guid.NewGuid(), Name = "Form", TemplateFile = "form.tif" };
        locator.Fields.Add(new ZoneLocatorTextField { Name = "<ZoneText 1>", Region = new RegionF { LocX = 10, LocY = 20, Width = 30, Height = 5 } });
        locator.Fields.Add(new ZoneLocatorOmrField { Name = "<ZoneOmr 2>" });
        locator.Fields.Add(new ZoneLocatorZoneField { Name = "<ZoneFixed 3>" });
        locator.RegistrationFields.Add(new ZoneLocatorRegField { Name = "<ZoneReg 1>", Pattern = "FORM-A", PositionX = 5, PositionY = 4 });

        // LoadFromXml is called on a fresh instance, and its result is cast back to ZoneLocator.
        var loaded = (ZoneLocator)new ZoneLocator().LoadFromXml(locator.SaveToXml(new System.Xml.XmlDocument()), false);

        // Each field's Type must be restored from its concrete class: text, OMR and fixed zone, in
        // the order added.
        Assert.Equal(new[] { (ZoneLocatorFieldTypes.Text, "<ZoneText 1>"), (ZoneLocatorFieldTypes.Omr, "<ZoneOmr 2>"), (ZoneLocatorFieldTypes.Zone, "<ZoneFixed 3>") },
            loaded.Fields.Select(f => (f.Type, f.Name)));
        // The text zone's region comes back with the same four coordinates.
        Assert.Equal((10d, 20d, 30d, 5d), (loaded.Fields[0].Region.LocX, loaded.Fields[0].Region.LocY, loaded.Fields[0].Region.Width, loaded.Fields[0].Region.Height));
        var registration = Assert.Single(loaded.RegistrationFields);
        // The registration field keeps its pattern and its position.
        Assert.Equal(("FORM-A", 5d, 4d), (registration.Pattern, registration.PositionX, registration.PositionY));
    }

    [Fact]
    public void TheFillThresholdOfACheckboxZoneIsSavedWithItsLocator()
    {
        var locator = new ZoneLocator { Id = Guid.NewGuid(), Name = "Form", TemplateFile = "form.tif" };
        locator.Fields.Add(new ZoneLocatorOmrField { Name = "<ZoneOmr 1>", FillTreshold = 30 });

        var loaded = (ZoneLocator)new ZoneLocator().LoadFromXml(locator.SaveToXml(new System.Xml.XmlDocument()), false);

        // FillTreshold, spelled as the property is, is saved and loaded as 30.
        Assert.Equal(30, ((ZoneLocatorOmrField)Assert.Single(loaded.Fields)).FillTreshold);
    }

    [Fact]
    public void ATextZoneSavedWithoutRecognitionSetsLoadsWithThePresetOcrAndIcrProfiles()
    {
        var locator = new ZoneLocator { Id = Guid.NewGuid(), Name = "Form", TemplateFile = "form.tif" };
        var field = new ZoneLocatorTextField { Name = "<ZoneText 1>" };
        locator.Fields.Add(field);
        var xml = locator.SaveToXml(new System.Xml.XmlDocument());
        // XmlNode.RemoveAll clears every child and attribute of the RecognitionProfiles node, so
        // the saved XML holds no recognition profiles.
        xml.SelectSingleNode("//RecognitionProfiles").RemoveAll();

        var loaded = (ZoneLocatorTextField)((ZoneLocator)new ZoneLocator().LoadFromXml(xml, false)).Fields[0];

        // With nothing saved, the loaded field must get the same OCR and ICR settings ids that a
        // newly constructed field gets.
        Assert.Equal((field.OcrZoneSettingsId, field.IcrSettingsId), (loaded.OcrZoneSettingsId, loaded.IcrSettingsId));
    }

    /// <summary>A started HTTP listener on a free localhost port, standing in for an outside service at <paramref name="url"/>.</summary>
    private static System.Net.HttpListener LocalService(out string url)
    {
        // Port 0 makes the OS pick a free loopback port, which is read and released so that
        // HttpListener can bind it.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        // HttpListener prefixes must end with a slash.
        url = $"http://127.0.0.1:{((System.Net.IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var service = new System.Net.HttpListener { Prefixes = { url } };
        service.Start();
        return service;
    }

    [Fact]
    public void AnNlpLocatorRunOnTwoDocumentsKeepsThePersonsFoundInEach()
    {
        var folder = TestPdf.NewFolder();
        using var service = LocalService(out var url);
        // The language service stand-in names the whole text of each page a person.
        _ = Task.Run(() =>
        {
            try
            {
                // Serves one request after another until the listener is disposed at the end of
                // the test; GetContext then throws one of the two exceptions caught below, which
                // ends the task quietly.
                while (true)
                {
                    var context = service.GetContext();
                    using var request = System.Text.Json.JsonDocument.Parse(context.Request.InputStream);
                    // Only the first document's text in the request body is read.
                    var text = request.RootElement.GetProperty("analysisInput").GetProperty("documents")[0].GetProperty("text").GetString()!;
                    // The entity spans the whole text, from offset 0 for text.Length characters,
                    // so each page's full text is reported as one Person.
                    var entity = new { text, category = "Person", offset = 0, length = text.Length, confidenceScore = 0.9 };
                    context.Response.OutputStream.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { results = new { documents = new[] { new { id = "0", entities = new[] { entity } } }, errors = Array.Empty<object>() } }));
                    context.Response.Close();
                }
            }
            catch (Exception e) when (e is System.Net.HttpListenerException or ObjectDisposedException)
            {
            }
        });
        var locator = new NlpLocator { Id = Guid.NewGuid(), Name = "Persons", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly, EndPoint = url, ApiKey = "key" };

        // Two documents mean two service calls, and the person found in the first must not be lost
        // when the second is processed.
        locator.Execute(null, new List<WorkflowDocument> { Letter(folder, "Jansen"), Letter(folder, "Pietersen") }, 0, new Progress<ProgressMessage>(), CancellationToken.None);

        Assert.Equal(new[] { "Jansen", "Pietersen" }, locator.Fields[0].Results.Select(r => r.Value));
    }

    [Fact]
    public void ASignatureLocatorWhoseServiceStopsAnsweringEndsAtItsTimeToLive()
    {
        var folder = TestPdf.NewFolder();
        using var service = LocalService(out var url);
        // The signature service stand-in accepts the task, then goes away before its status is asked.
        _ = Task.Run(() =>
        {
            // Answers the first request only, with 201 and a quoted GUID as the task id, then
            // closes the listener so that later status requests fail.
            var context = service.GetContext();
            context.Response.StatusCode = 201;
            context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes($"\"{Guid.NewGuid()}\""));
            context.Response.Close();
            service.Close();
        });
        // MaxTimeOut and TimeToLive bound how long the locator waits on the service; here the run
        // must end by itself well inside the 30-second wait below.
        var locator = new SignatureLocator { Id = Guid.NewGuid(), Name = "Signature", HostAddress = url, MaxTimeOut = 500, TimeToLive = 1000 };
        var document = new WorkflowDocument("signed.pdf", TestPdf.Write(Path.Combine(folder, "signed.pdf"), "Handtekening"));

        // The run goes on a separate task, so a locator that never stops fails the Wait assertion
        // instead of blocking the test.
        var run = Task.Run(() => locator.Execute(null, new List<WorkflowDocument> { document }, 0, new Progress<ProgressMessage>(), CancellationToken.None));

        Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
        // A service that stops answering gives an empty result rather than an exception.
        Assert.Empty(run.Result);
    }

    [Fact]
    public void AFieldNoLocatorFillsTakesItsDefaultUnlessItIsRequired()
    {
        var folder = TestPdf.NewFolder();
        var customer = CustomerLocator(folder);
        lock (LocatorsCollection.DatabaseLocators) LocatorsCollection.DatabaseLocators.Add(customer);
        // The letter below has no customer code, so the locator finds nothing and the field falls
        // back to its DefaultValue.
        var field = new ExtractionField { Name = "City", SearchType = SearchTypes.SearchDatabase, LocatorId = customer.Id, LocatorFieldId = customer.Fields[2].Id, MaxAlternatives = 1, DefaultValue = "Onbekend" };
        var settings = new ExtractionSettings { Name = "Invoice" };
        settings.ExtractionFields.Add(field);
        var document = Letter(folder, "Factuur zonder klantnummer");
        var batch = BatchOf(document);
        // The batch gets an empty Workflow before the Extractor runs.
        batch.StoredSelectedWorkflow = new Workflow();
        var extractor = new Extractor(new Progress<ProgressMessage>(), 1, CancellationToken.None) { IgnoreScripts = true };

        extractor.Execute(batch, settings, null);
        Assert.Equal("Onbekend", Assert.Single(document.ExtractionResults.Results).Value);

        // Without a default and with IsRequired set, the same empty search makes Execute throw an
        // Exception whose message names the field.
        field.DefaultValue = null;
        field.IsRequired = true;
        Assert.Contains("'City' is set as Required", Assert.Throws<Exception>(() => extractor.Execute(batch, settings, null)).Message);
    }

    [Theory]
    // A key with punctuation is searched as plain text.
    [InlineData("EUR\nUS$\n", false, "Totaal US$ 1250", "US$ 1250")]
    // A fuzzy key that the text layer has with a D where the O was meant takes its place in the value.
    [InlineData("EURO\n", true, "Bedrag EURD 1250", "EURO 1250")]
    public void ADictionaryKeyIsFoundInTheTextAndWrittenInTheValueAsTheDictionaryHasIt(string keys, bool fuzzy, string text, string value)
    {
        var folder = TestPdf.NewFolder();
        var file = Path.Combine(folder, "currencies.txt");
        File.WriteAllText(file, keys);
        // The dictionary is read from the newline-separated keys in the text file, ignoring case;
        // fuzzy matching is on only in the second case.
        var currencies = new Dictionary { Id = Guid.NewGuid(), Name = "Currencies", ConnectionString = file, IsIgnoreCase = true, IsFuzzySearch = fuzzy };
        lock (Databases) Databases[currencies.Id] = currencies;
        var locator = new FormatLocator { Id = Guid.NewGuid(), Name = "Amount", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly };
        // The §§ in the pattern is where a dictionary key must appear; in the first case "US$
        // 1250" matches, with the $ of the key taken as plain text.
        locator.Patterns[0].SearchPattern = @"§§ \d+";
        locator.Patterns[0].IgnoreSpaces = false;
        locator.Patterns[0].DictionaryId = currencies.Id;

        var found = locator.Execute(null, new List<WorkflowDocument> { Letter(folder, text) }, 0, new Progress<ProgressMessage>(), CancellationToken.None);

        // In the second case, "EURD" in the text matches the key EURO fuzzily, and the value is
        // written with the dictionary's EURO.
        Assert.Equal(value, Assert.Single(found).Value);
    }

    [Fact]
    public void ARequiredBatchFieldIsCheckedOnItsOwnValue()
    {
        var folder = TestPdf.NewFolder();
        var batchNumber = TextLocator("Batch number", @"\d{4}-\d{4}");
        var settings = new ExtractionSettings { Name = "Invoice" };
        // A batch-level field that must be filled, found by the format locator.
        settings.ExtractionFields.Add(new ExtractionField { Name = "BatchNumber", FieldType = FieldTypes.Batch, SearchType = SearchTypes.Format, LocatorId = batchNumber.Id, MaxAlternatives = 1, IsRequired = true });
        // A second batch field, with a fixed value and no locator.
        settings.ExtractionFields.Add(new ExtractionField { Name = "Source", FieldType = FieldTypes.Batch, SearchType = SearchTypes.SearchFixedValue, FixedValue = "Post" });
        var extractor = new Extractor(new Progress<ProgressMessage>(), 1, CancellationToken.None) { IgnoreScripts = true };

        var found = BatchOf(Letter(folder, "Batch 2024-0042"));
        extractor.Execute(found, settings, null);
        // The fixed value "Post" comes before the found number in the results, although its field
        // was added second.
        Assert.Equal(new[] { "Post", "2024-0042" }, found.ExtractionResults.Results.Select(r => r.Value));

        // The letter has no number, so the required batch field is empty and Execute throws with
        // its name, whatever the other fields hold.
        Assert.Contains("'BatchNumber' is set as Required", Assert.Throws<Exception>(() => extractor.Execute(BatchOf(Letter(folder, "Batch zonder nummer")), settings, null)).Message);
    }

    [Fact]
    public void ALocalDatabaseFieldThatDropsCharactersIsLoadedAgainWithItsSubstitutions()
    {
        var field = new LocalDatabaseField { Name = "Code" };
        // Both substitutions replace a character with an empty string, dropping it from the value.
        field.Substitutions.Add(new KeyValuePair<string, string>("-", ""));
        field.Substitutions.Add(new KeyValuePair<string, string>(".", ""));
        var database = new LocalDatabase { Id = Guid.NewGuid(), Name = "Customers", ConnectionString = "customers.csv", SelectedColumns = { "Code" }, FieldSettings = { field } };

        var loaded = (LocalDatabase)new LocalDatabase().LoadFromXml(database.SaveToXml(new System.Xml.XmlDocument()), false);

        // The loaded substitutions must equal the saved ones in content and order.
        Assert.Equal(field.Substitutions, Assert.Single(loaded.FieldSettings).Substitutions);
    }
}
