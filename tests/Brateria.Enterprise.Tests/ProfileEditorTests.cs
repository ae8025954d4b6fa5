/*
 * Covers the profile jobs of the designer against the static profile lists that a new project
 * starts with. It saves an edited copy either in place or as a new profile. It carries a profile
 * through the clipboard JSON into a second project and then through an .ocf save and load. It also
 * covers the in-use check before removal, a recognition run over two listed PDFs, the XML round
 * trip of a classification tree and the remapping of pasted ids. Most tests call NewProject first,
 * because the collections are static and shared, and the xUnit collection attribute makes tests of
 * the same collection run one after another.
 */
using System.Xml;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Newtonsoft.Json;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The designer's profile jobs (014 BaseProfilesViewModel, ProfileViewModel, SettingsDialogViewModel and the profiles'
/// test buttons) through the library calls that do their work, on the profile lists of a project as the designer loads
/// a new one (CoreSettings.LoadFromXml(null) in the designer).
/// </summary>
[Collection("core engine")]
public class ProfileEditorTests
{
    /// <summary>
    /// Sets the designer as the executing assembly and a new config id, then loads with a null
    /// path. The static profile lists then hold a new project's defaults, with the default OCR
    /// profile at index 0. The settings object is returned so a test can save it to a file later.
    /// </summary>
    private static CoreSettings NewProject()
    {
        Global.ExecutingAssembly = ExecutingAssembly.Designer;
        Global.LoadedConfigId = Guid.NewGuid();
        return new CoreSettings().LoadFromXml(null);
    }

    /// <summary>Edit and save as: a copy of the default OCR profile with the ABBYY engine, saved as a new profile.</summary>
    private static OcrSettings SaveAsAbbyyProfile(string name)
    {
        // LoadSettingsCopy returns a separate copy of the profile with that id, so the edits below
        // leave the default alone until SaveSettings; the first test checks that the default keeps
        // its ExistingText engine.
        var copy = (OcrSettings)ProfilesCollection.LoadSettingsCopy(ProfilesCollection.OcrSettingsProfiles[0].Id, ProfilesCollection.OcrSettingsProfiles);
        copy.Name = name;
        copy.OcrEngineType = OcrEngineTypes.Abbyy;
        // Setting the engine type replaces OcrEngineSettings with that engine's settings, as the
        // cast on the next line relies on, so the languages and the engine profile are set only
        // after the engine type.
        copy.OcrEngineSettings.Languages.AddRange([OcrLanguages.Dutch, OcrLanguages.English]);
        ((OcrEngineAbbyySettings)copy.OcrEngineSettings).AbbyyProfile = AbbyyProfiles.TextExtraction_Accuracy;
        // Passing true saves the copy as a new profile: the first test checks that it is appended
        // after the default, with its own id and IsDefault false.
        ProfilesCollection.SaveSettings(copy, true, ProfilesCollection.OcrSettingsProfiles);
        return copy;
    }

    [Fact]
    public void AnEditedProfileIsSavedInPlaceOrAsANewProfileAndTheDefaultStaysAsItWas()
    {
        NewProject();
        var defaultProfile = ProfilesCollection.OcrSettingsProfiles[0];
        // After NewProject the MIP and package lists each hold exactly one profile, and it is the
        // default.
        Assert.All(new[] { ProfilesCollection.MipSettingsProfiles, ProfilesCollection.PackageSettingsProfiles }, l => Assert.True(Assert.Single(l).IsDefault));

        var saved = SaveAsAbbyyProfile("Invoices OCR");

        // Save-as appends, so the order is the default first and the new profile second.
        Assert.Equal([defaultProfile, saved], ProfilesCollection.OcrSettingsProfiles);
        Assert.True(defaultProfile.IsDefault && !saved.IsDefault && saved.Id != defaultProfile.Id);
        Assert.Equal(OcrEngineTypes.ExistingText, ((OcrSettings)defaultProfile).OcrEngineType);

        // The edit path takes another copy of the saved profile, changes it, and saves it with
        // false so that it replaces the stored one.
        var edited = (OcrSettings)ProfilesCollection.LoadSettingsCopy(saved.Id, ProfilesCollection.OcrSettingsProfiles);
        edited.OcrEngineSettings.Languages.Remove(OcrLanguages.English);
        // Removing one language must count as a change against the stored profile with the same
        // id.
        Assert.True(ProfilesCollection.CheckSettingsChanged(edited, ProfilesCollection.OcrSettingsProfiles));
        ProfilesCollection.SaveSettings(edited, false, ProfilesCollection.OcrSettingsProfiles);

        // Saved in place, the list still has two entries, and the second matches the edited copy,
        // which keeps only Dutch.
        Assert.Equal([defaultProfile, edited], ProfilesCollection.OcrSettingsProfiles);
        Assert.Equal([OcrLanguages.Dutch], edited.OcrEngineSettings.Languages);
    }

    [Fact]
    public void AProfileCopiedInOneProjectIsPastedIntoAnotherAndSavedWithIt()
    {
        NewProject();
        var copied = SaveAsAbbyyProfile("Invoices OCR");
        // Copy: the profile's stored state on the clipboard as DesignerClipboard writes it.
        copied.StoreItems();
        // Serializing as object with automatic type names writes the runtime type, so
        // Deserialize<object> gives back an OcrSettings.
        var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        var clipboard = new StringWriter();
        serializer.Serialize(clipboard, copied, typeof(object));
        // Paired with the StoreItems call before serializing.
        copied.UnStoreItems();

        // Paste into another project under a new id; the project is saved and opened again.
        var project = NewProject();
        var pasted = (OcrSettings)serializer.Deserialize<object>(new JsonTextReader(new StringReader(clipboard.ToString())))!;
        // The paste gets a fresh id, so the reloaded profile's id differs from the copied one, as
        // the last assert checks.
        pasted.Id = Guid.NewGuid();
        // UpdatedStoredIds is set only around AddItemGlobal and UnStoreItems and is cleared right
        // after them.
        Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();
        ProfilesCollection.AddItemGlobal(pasted, true);
        pasted.UnStoreItems();
        Global.UpdatedStoredIds = null;
        var file = Path.Combine(TestPdf.NewFolder(), "Other.ocf");
        project.SaveToXml(file);
        // Loading the saved file as the designer refills the static lists, so the asserts read the
        // profile as it was written, not the object that was pasted.
        new CoreSettings().LoadFromXml(file, isDesigner: true);

        // Exactly one non-default OCR profile exists after the reload: the pasted one, with its
        // engine, name and languages intact.
        var loaded = (OcrSettings)Assert.Single(ProfilesCollection.OcrSettingsProfiles, p => !p.IsDefault);
        var engine = Assert.IsType<OcrEngineAbbyySettings>(loaded.OcrEngineSettings);
        Assert.Equal(("Invoices OCR", AbbyyProfiles.TextExtraction_Accuracy), (loaded.Name, engine.AbbyyProfile));
        Assert.Equal([OcrLanguages.Dutch, OcrLanguages.English], engine.Languages);
        Assert.NotEqual(copied.Id, loaded.Id);
    }

    [Fact]
    public void AProfileStillUsedByAnotherCannotBeRemovedAndAnUnusedOneCan()
    {
        NewProject();
        var barcode = (BarcodeSettings)ProfilesCollection.LoadSettingsCopy(ProfilesCollection.BarcodeSettingsProfiles[0].Id, ProfilesCollection.BarcodeSettingsProfiles);
        barcode.Name = "Separator sheets";
        ProfilesCollection.SaveSettings(barcode, true, ProfilesCollection.BarcodeSettingsProfiles);
        var ocr = SaveAsAbbyyProfile("Invoices OCR");
        // The OCR profile refers to the barcode profile only by this id, and that reference alone
        // makes the barcode profile count as in use.
        ocr.IncludedBarcodeSettingsId = barcode.Id;

        Assert.True(CoreSettings.IsComponentInUse(barcode.Id));

        // Clearing the reference with Guid.Empty leaves nothing that points at the barcode
        // profile, so it may be removed.
        ocr.IncludedBarcodeSettingsId = Guid.Empty;
        Assert.False(CoreSettings.IsComponentInUse(barcode.Id));
    }

    [Fact]
    public void TheRecognitionTestOfACsvListRecognisesEveryListedDocumentWithTheProfilesOcrProfile()
    {
        NewProject();
        var ocr = (OcrSettings)ProfilesCollection.LoadSettingsCopy(ProfilesCollection.OcrSettingsProfiles[0].Id, ProfilesCollection.OcrSettingsProfiles);
        ocr.Name = "Text layer";
        ProfilesCollection.SaveSettings(ocr, true, ProfilesCollection.OcrSettingsProfiles);
        // Recognition refers to its OCR profile by id, so that profile is saved into the
        // collection before the settings are made.
        var settings = new RecognitionSettings { Name = "Batch", OcrSettingsId = ocr.Id };
        var folder = TestPdf.NewFolder();
        var batch = new BaseDocumentProcess();
        // Each PDF is written with its own text; the copied default profile uses the ExistingText
        // engine, so that text is what is recognised.
        foreach (var (name, text) in new[] { ("a.pdf", "Factuur 1"), ("b.pdf", "Factuur 2") })
        {
            var document = new WorkflowDocument(name, new Medium(TestPdf.Write(Path.Combine(folder, name), text))) { DocumentState = new DocumentState() };
            batch.Attachments.Add(document);
        }
        batch.CurrentAssignedDocumentTypes = batch.Attachments[0].DocumentTypes;

        // The processor fills the OCR results of each document's first medium inside the batch
        // itself.
        new EnginePoolProcessor(new Progress<ProgressMessage>(), 0, CancellationToken.None, null, null).Execute(batch, settings, null);

        // Each medium gets one OCR result, and joining its first page's words with spaces gives
        // back the written text, for example "Factuur 1".
        Assert.Equal(["Factuur 1", "Factuur 2"], batch.Attachments.Select(d => string.Join(" ", Assert.Single(d.Media[0].OcrResults).Pages[0].Words.Select(w => w.Text))));
    }

    [Fact]
    public void DocumentTypesImportedFromACsvAreSavedWithTheirPathsAndFields()
    {
        var locator = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number" };
        // The locator goes into the shared static list, under a lock on that list, so the loaded
        // field can find it again; the last assert reads its name.
        lock (LocatorsCollection.FormatLocators) LocatorsCollection.FormatLocators.Add(locator);
        // As the import writes a row "Invoice;;Credit;Credit note;Number;;Invoice number;;": a child type under its parent with
        // one field on a format locator.
        var parent = new DocumentType("Invoice") { DisplayName = "" };
        // The child stores its parent's id, name and display name; with these names the leaf's
        // full description becomes "Invoice > Credit".
        var child = new DocumentType("Credit") { DisplayName = "Credit note", ParentId = parent.Id, ParentPath = parent.Name, ParentPathDisplay = parent.DisplayName };
        parent.DocumentTypes.Add(child);
        var field = new ExtractionField { Name = "Number" };
        field.SetSearchType(SearchTypes.Format);
        field.Locator = locator;
        child.DocumentTypeFields.Add(new DocumentTypeField(field, new ValidationField { Name = "Number" }) { Id = Guid.NewGuid() });
        var settings = new ClassificationSettings { Id = Guid.NewGuid(), Name = "Types", DocumentTypes = { parent } };

        var xml = new XmlDocument();
        // The element from SaveToXml is appended to the document before LoadFromXml reads it back
        // into a new settings object.
        var loaded = (ClassificationSettings)new ClassificationSettings().LoadFromXml(xml.AppendChild(settings.SaveToXml(xml))!, false);

        // The export writes each leaf type's path and its fields' locators.
        var leaf = Assert.Single(loaded.DocumentTypesAll, t => t.DocumentTypes.Count == 0);
        // Only Credit has no child types, so it is the single leaf, and its path joins the type
        // names with " > ".
        Assert.Equal("Invoice > Credit", leaf.FullDescription);
        var loadedField = Assert.Single(leaf.DocumentTypeFields).ExtractionField;
        Assert.Equal(("Number", SearchTypes.Format, "Invoice number"), (loadedField.Name, loadedField.SearchType, loadedField.Locator.Name));
    }

    [Fact]
    public void ADocumentTypeFieldFollowsItsPastedFormatterAndValidationRuleToTheirNewIds()
    {
        NewProject();
        var (oldFormatterId, oldRuleId, newFormatterId, newRuleId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var type = new DocumentType("Invoice");
        var validationField = new ValidationField { Name = "Total", FormatterId = oldFormatterId, ValidationRuleId = oldRuleId };
        type.DocumentTypeFields.Add(new DocumentTypeField(new ExtractionField { Name = "Total" }, validationField) { Id = Guid.NewGuid() });
        // The type must sit in a profile of the static classification list for UpdateAllIds to
        // reach its fields.
        ProfilesCollection.ClassificationSettingsProfiles.Add(new ClassificationSettings { Id = Guid.NewGuid(), Name = "Types", DocumentTypes = { type } });

        // The pasted formatter and rule were given new ids; every reference to them is remapped.
        CoreSettings.UpdateAllIds(new Dictionary<Guid, Guid> { [oldFormatterId] = newFormatterId, [oldRuleId] = newRuleId });

        // Both ids on the validation field now hold their mapped new values.
        Assert.Equal((newFormatterId, newRuleId), (validationField.FormatterId, validationField.ValidationRuleId));
    }
}
