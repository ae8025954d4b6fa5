/*
 * Publishes a frozen, hash-checked input bundle for selection-list validation of one inventory
 * document and records it in the inventory database. CaptureConfiguration freezes the profile and
 * catalog into a snapshot whose Id and version are SHA-256 derived from their content, and
 * ReadConfiguration restores it after rechecking those hashes. PrepareAsync checks its arguments
 * and classifies candidates from extracted fields before touching storage. If the latest input
 * already matches, it returns that revision. Otherwise PublishDocument renders page images,
 * sidecars and a rewritten document into a fresh folder, and a transaction under the inventory
 * write lock inserts the snapshot, input, artifacts and history and moves the document to Ready.
 * ReadManifest and VerifyArtifacts let later readers recheck provenance and stored bytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ImageMagick;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Storage;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using DocumentState = Brateria.Enterprise.Repository.Entities.DocumentState;
using Microsoft.EntityFrameworkCore;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using TypeNameHandling = Newtonsoft.Json.TypeNameHandling;

namespace Brateria.Enterprise.Activities.Inventory.Services;
/// <summary>Publish selection-list validation inputs.</summary>
public sealed class SelectionListPreparationService(string connectionString, IFileStorage? storage = null)
{
    /// <summary>
    /// Falls back to FileStorage.Current when no storage is injected; every open, publish and
    /// delete in the class goes through this one instance.
    /// </summary>
    private readonly IFileStorage files = storage ?? FileStorage.Current;

    /// <summary>Capture an unambiguous selection-list configuration snapshot without mutating the profile.</summary>
    public static SelectionListConfigurationSnapshot CaptureConfiguration(SelectionListValidationSettings profile, Guid configId)
    {
      // Configuration diagnostics are joined one per line into a single exception, so nothing is
      // captured from a profile that reports any problem.
      var diagnostics = profile.ValidateConfiguration(profile.ValidationProfile);
      if (diagnostics.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, diagnostics));
      var catalog = profile.LoadCatalog();
      SelectionListValidationSettings copy;
      // The lock serialises the temporary swap of StoredValidationProfile with other code locking
      // the same profile object. The finally puts the old value back even if cloning throws, so
      // the clone carries a freshly captured profile snapshot while the caller's object ends
      // unchanged.
      lock (profile)
      {
          var stored = profile.StoredValidationProfile;
          profile.StoredValidationProfile = SelectionListProfileSnapshot.Capture(profile.ValidationProfile, stored is null);
          try { copy = ObjectCopier.Clone(profile); }
          finally { profile.StoredValidationProfile = stored; }
      }
      // Scripts are captured on the clone only when it carries none, so an existing bundle is kept
      // as it is.
      copy.Scripts ??= SelectionListScriptBundle.Capture(copy.ValidationProfile);
      var catalogJson = JsonSerializer.Serialize(catalog.Catalog);
      // The catalog hash is taken over canonical JSON, so property order does not change it, while
      // CatalogJson keeps the serialised text as written.
      var catalogHash = Hash(CanonicalJson(catalogJson));
      var profileJson = JsonConvert.SerializeObject(copy, BrateriaJsonSerializer.CreateCompactSettings(TypeNameHandling.Auto));
      // The profile JSON is stored as element text under a versioned root and written unformatted,
      // because the version below hashes this exact string.
      var xml = new XElement("SelectionListConfiguration", new XAttribute("version", "1"), new XElement("Profile", profileJson)).ToString(SaveOptions.DisableFormatting);
      // The version covers both the XML and the catalog hash joined by a newline, so a change to
      // either produces a new version.
      var version = Hash(Encoding.UTF8.GetBytes(xml + "\n" + catalogHash));
      // The snapshot Id is the first 16 bytes of SHA-256 over "configId/profileId/version", so the
      // same configuration, profile and content always give the same Id. PrepareAsync relies on
      // this to share snapshot rows and to recognise an already-prepared input.
      var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{configId:D}/{profile.Id:D}/{version}"));
      return new SelectionListConfigurationSnapshot { Id = new Guid(hash.AsSpan(0, 16)), ConfigId = configId, ProfileId = profile.Id, ProfileVersion = version, ProcessStepName = copy.ProcessStepName, CatalogId = catalog.Catalog.CatalogId, CatalogVersion = catalog.Catalog.CatalogVersion, CatalogSha256 = catalogHash, CatalogJson = catalogJson, ConfigurationXml = xml, CreatedAt = DateTime.UtcNow };
    }

    /// <summary>Restore a complete selection-list configuration from its byte-checked snapshot.</summary>
    public static SelectionListValidationSettings ReadConfiguration(SelectionListConfigurationSnapshot snapshot)
    {
      // Checks run in order: catalog identity and canonical hash, then the profile version
      // recomputed from the stored XML, then the XML version attribute, then the profile's
      // references.
      var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(snapshot.CatalogJson) ?? throw new InvalidDataException("Missing catalog snapshot.");
      if (catalog.CatalogId != snapshot.CatalogId || catalog.CatalogVersion != snapshot.CatalogVersion || Hash(CanonicalJson(snapshot.CatalogJson)) != snapshot.CatalogSha256) throw new InvalidDataException("The catalog snapshot checksum or identity is invalid.");
      // Because the version hashes the exact XML string, any byte change in ConfigurationXml,
      // whitespace included, fails here even when the parsed content would be equal.
      if (Hash(Encoding.UTF8.GetBytes(snapshot.ConfigurationXml + "\n" + snapshot.CatalogSha256)) != snapshot.ProfileVersion) throw new InvalidDataException("The profile snapshot checksum is invalid.");
      var root = XElement.Parse(snapshot.ConfigurationXml);
      if ((string?)root.Attribute("version") != "1") throw new InvalidDataException("Unknown profile snapshot version.");
      // The same serializer settings as capture are used so that type names written under
      // TypeNameHandling.Auto resolve back to the same types.
      var profile = JsonConvert.DeserializeObject<SelectionListValidationSettings>(
        (string?)root.Element("Profile") ?? "", BrateriaJsonSerializer.CreateCompactSettings(TypeNameHandling.Auto))
        ?? throw new InvalidDataException("Missing profile snapshot.");
      // A null StoredValidationProfile is rejected, matching CaptureConfiguration, which always
      // sets it before cloning.
      if (profile.Id != snapshot.ProfileId || profile.StoredValidationProfile is null) throw new InvalidDataException("Invalid profile snapshot references.");
      if (profile.ProcessStepName != snapshot.ProcessStepName) throw new InvalidDataException("The pinned process step does not match its profile.");
      return profile;
    }

    public const string StepName = "SelectionListValidation";
    /// <summary>Publish and persist immutable inputs for validation only. No assessment is written.</summary>
    public Task<long> PrepareAsync(long documentId, Guid executionId, WorkflowDocument document, SelectionListValidationSettings profile, Guid configId,
      string artifactRoot, string actor, CancellationToken ct = default, SelectionListPublicationOptions? options = null)
    {
      // The execution Id becomes "execution-v1:" plus 32 hex digits, so retries of one execution
      // produce the same source revision and can reuse an already-prepared input.
      if (executionId == Guid.Empty) throw new ArgumentException("A processing execution ID is required.", nameof(executionId));
      return PrepareAsync(documentId, "execution-v1:" + executionId.ToString("N"), document, profile, configId, artifactRoot, actor, ct, options);
    }
    public async Task<long> PrepareAsync(long documentId, string sourceRevision, WorkflowDocument document, SelectionListValidationSettings profile, Guid configId,
      string artifactRoot, string actor, CancellationToken ct = default, SelectionListPublicationOptions? options = null)
    {
      // The positional defaults follow the order ReadManifest uses: IncludeOcr false, KeepPdf
      // true, range "1-2". With KeepPdf set, the manifest's ImagePages ends up empty, so this
      // range yields no page images.
      options ??= new(false, true, "1-2");
      options.Validate();
      var publicationFingerprint = options.Fingerprint;
      // The workflow document must carry the same external integer Id and a non-empty document
      // Guid. The source revision must have 1 to 256 characters, the configuration must be
      // explicit, the actor must be valid and the artifact folder must be absolute.
      if (documentId <= 0 || document.DocumentIdExternalInt != documentId || document.DocumentId == Guid.Empty) throw new InvalidDataException("The WFD must identify the same inventory document.");
      if (string.IsNullOrWhiteSpace(sourceRevision) || sourceRevision.Length > 256) throw new InvalidDataException("The stable source revision must contain 1 to 256 characters.");
      if (configId == Guid.Empty || profile.IsDefault) throw new InvalidDataException("An explicit configuration and profile are required.");
      if (string.IsNullOrWhiteSpace(actor) || actor.Length > 256) throw new ArgumentException("Invalid preparation actor.", nameof(actor));
      if (!Path.IsPathFullyQualified(artifactRoot)) throw new InvalidDataException("A durable absolute artifact folder is required.");
      // Capture and classification run before any database or storage access, so a bad profile,
      // unknown process key or out-of-scale score fails without side effects.
      var configuration = CaptureConfiguration(profile, configId);
      // The catalog is read back from the snapshot JSON, so candidates are classified against
      // exactly the catalog that is pinned.
      var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(configuration.CatalogJson)!;
      var classified = Candidates(document, profile, catalog);

      await using var db = InventoryDatabase.Create(connectionString);
      // SingleAsync throws when the document row is missing. This untracked row is kept as the
      // baseline for the change check before insertion.
      var doc = await db.Documents.AsNoTracking().SingleAsync(x => x.Id == documentId, ct);
      if (doc.ParentDocumentId is not null) throw new InvalidDataException("Embedded documents cannot be prepared independently.");
      if (doc.DocumentFolderId is null) throw new InvalidDataException("The inventory document has no folder.");
      // Cheap refusal for terminal assessments.
      var live = await db.SelectionListValidationInputs.AsNoTracking().Include(x => x.Artifacts).Where(x => x.DocumentId == documentId).OrderByDescending(x => x.Revision).FirstOrDefaultAsync(ct);
      if (await db.SelectionListValidationResults.AnyAsync(x => x.DocumentId == documentId, ct)) throw new InvalidOperationException("Completed assessments cannot be reopened by preparation.");
      if (await db.Set<DocumentProcessingLease>().AnyAsync(x => x.DocumentId == documentId, ct)) throw new InvalidOperationException("A leased document cannot be prepared.");
      // Fast path: the latest input already has this source revision, snapshot Id and publication
      // fingerprint, so nothing is republished. The checks are repeated after the write lock is
      // taken, the stored artifacts are re-verified byte for byte, and the existing revision is
      // returned.
      if (MatchesPreparedInput(live))
      {
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await InventoryWriteLock.AcquireAsync(db, ct);
        InventoryWriteLock.RequireUnleased(db, [documentId]);
        if (await db.SelectionListValidationResults.AnyAsync(x => x.DocumentId == documentId, ct))
          throw new InvalidOperationException("Completed assessments cannot be reopened by preparation.");
        var current = await db.SelectionListValidationInputs.AsNoTracking().Where(x => x.DocumentId == documentId)
          .OrderByDescending(x => x.Revision).FirstAsync(ct);
        // If another preparation added a newer input between the first read and the lock, the
        // caller must reload instead of receiving a stale revision.
        if (!MatchesPreparedInput(current)) throw new InvalidOperationException("The prepared input changed. Reload before retrying.");
        VerifyArtifacts(live!.Artifacts, ct);
        return live.Revision;
      }

      // Each attempt publishes into its own GUID folder, for example root\42\<32 hex digits> for
      // document 42, so retried or parallel attempts never share paths.
      var root = Path.GetFullPath(artifactRoot);
      var folder = Path.Combine(root, documentId.ToString(CultureInfo.InvariantCulture), Guid.NewGuid().ToString("N"));
      // Rendering and publishing happen before the write lock is taken. Their outcome is
      // reconciled against the database only once the lock is held.
      var (publishedArtifacts, manifest) = PublishDocument(document, folder, options, ct);
      VerifyArtifacts(publishedArtifacts, ct);
      ct.ThrowIfCancellationRequested();

      long revision;
      await using var insertTx = await db.Database.BeginTransactionAsync(ct);
      await InventoryWriteLock.AcquireAsync(db, ct);
      InventoryWriteLock.RequireUnleased(db, [documentId]);
      var parent = await db.Documents.SingleAsync(x => x.Id == documentId, ct);
      var latest = await db.SelectionListValidationInputs.AsNoTracking().Where(x => x.DocumentId == documentId).OrderByDescending(x => x.Revision).FirstOrDefaultAsync(ct);
      if (await db.SelectionListValidationResults.AnyAsync(x => x.DocumentId == documentId, ct)) throw new InvalidOperationException("Completed assessments cannot be reopened by preparation.");
      // An equivalent input was committed while this attempt was publishing, so its freshly
      // published files are deleted and the existing revision is returned.
      if (MatchesPreparedInput(latest))
      {
        foreach (var artifact in publishedArtifacts) files.Delete(artifact.StoragePath);
        revision = latest!.Revision;
      }
      else
      {
        // Recheck the document row, then insert the referenced records atomically.
        if (parent.ParentDocumentId is not null || parent.State != doc.State ||
          parent.ProcessStepId != doc.ProcessStepId || parent.UpdatedAt != doc.UpdatedAt ||
          parent.DocumentFolderId != doc.DocumentFolderId)
          throw new InvalidOperationException("The inventory document changed during preparation. Retry from its current revision.");
        if (await db.SelectionListValidationResults.AnyAsync(x => x.DocumentId == documentId, ct))
          throw new InvalidOperationException("Completed assessments cannot be reopened by preparation.");
        // The next revision is the highest existing one plus one, starting at 1. For example,
        // existing revisions 1 and 2 give 3. It is computed after the write lock is taken.
        revision = (await db.SelectionListValidationInputs.Where(x => x.DocumentId == documentId).MaxAsync(x => (long?)x.Revision, ct) ?? 0) + 1;
        // Snapshot rows are addressed by their content-derived Id, so an identical configuration
        // from an earlier revision is shared instead of added again.
        if (!await db.SelectionListConfigurationSnapshots.AnyAsync(x => x.Id == configuration.Id, ct))
          db.Add(configuration);
        // Artifacts are bound to the document and the new revision only here, once the revision
        // number is known.
        foreach (var artifact in publishedArtifacts) { artifact.DocumentId = documentId; artifact.Revision = revision; }
        db.Add(new SelectionListValidationInput { DocumentId = documentId, Revision = revision,
          SourceRevision = sourceRevision, ConfigurationSnapshotId = configuration.Id,
          CandidatesJson = JsonSerializer.Serialize(classified), CreatedAt = DateTime.UtcNow, Artifacts = publishedArtifacts, PublicationFingerprint = publicationFingerprint, PublicationManifestJson = JsonSerializer.Serialize(manifest) });
        // Create the process step on first use. Its name comes from the immutable configuration snapshot.
        var processStep = await db.ProcessStepDefinitions
          .SingleOrDefaultAsync(x => x.StepName == configuration.ProcessStepName, ct);
        if (processStep is null)
        {
          processStep = new ProcessStepDefinition { StepName = configuration.ProcessStepName,
            IsActive = true, CreatedAt = DateTime.UtcNow };
          db.Add(processStep);
          await db.SaveChangesAsync(ct);
        }
        // An existing but inactive step stops preparation before the document is moved.
        if (!processStep.IsActive)
          throw new InvalidOperationException("The SelectionListValidation process step is disabled.");
        // The history row records the move from the document's previous step and state to the
        // validation step and Ready, with the new revision in its note.
        db.DocumentStatusHistories.Add(new DocumentStatusHistory { DocumentId = documentId,
          FromProcessStepId = parent.ProcessStepId, ToProcessStepId = processStep.Id,
          FromState = parent.State, ToState = DocumentState.Ready,
          ChangedAt = DateTime.UtcNow, ChangedBy = actor, Note = $"Published selection-list input revision {revision}." });
        parent.ProcessStepId = processStep.Id;
        parent.State = DocumentState.Ready;
        // The error message and processed time are cleared so the document reads as freshly ready.
        parent.ErrorMessage = null;
        parent.ProcessedAt = null;
        parent.UpdatedAt = DateTime.UtcNow;
        // A single save followed by the commit writes the snapshot, input, artifacts, history and
        // document update together.
        await db.SaveChangesAsync(ct); await insertTx.CommitAsync(ct);
      }
      return revision;
      // A null input never matches. Equivalence requires the same source revision, configuration
      // snapshot Id and publication fingerprint.
      bool MatchesPreparedInput(SelectionListValidationInput? input) => input is not null && input.SourceRevision == sourceRevision &&
        input.ConfigurationSnapshotId == configuration.Id && input.PublicationFingerprint == publicationFingerprint;
    }

    /// <summary>Revalidate immutable input provenance.</summary>
    public static SelectionListPublicationManifest? ReadManifest(SelectionListValidationInput input)
    {
      // Inputs stored without a manifest yield null instead of failing.
      if (input.PublicationManifestJson is null) return null;
      var manifest = JsonSerializer.Deserialize<SelectionListPublicationManifest>(input.PublicationManifestJson) ?? throw new InvalidDataException("Missing publication manifest.");
      // Options are rebuilt from the manifest so its fingerprint and expected image pages can be
      // recomputed and compared with what was stored.
      var options = new SelectionListPublicationOptions(manifest.IncludeOcr, manifest.KeepPdf, manifest.PageRange);
      // Revision 1 bound the image override directly. Revision 2 makes keep-PDF
      // override that range, but binds the direct render setting independently.
      var exact = manifest.Version == 2;
      // Only versions 1 and 2 pass, and at least one page is required. Version 2 must also carry
      // the fixed format and render-profile strings and an image storage matching KeepPdf. The
      // expected image pages are empty for version 2 with KeepPdf, otherwise ResolvePages over the
      // total page count.
      if (!(manifest.Version is 1 or 2) || manifest.TotalPages < 1 ||
        input.PublicationFingerprint != (exact ? options.Fingerprint : options.LegacyFingerprint) ||
        (exact && (manifest.DocumentFormat != "selection-list-document-v1" ||
         manifest.RenderProfile != "abbyy-color-low-v1" ||
         manifest.ImageStorage != (manifest.KeepPdf ? "claim-cache" : "publication")) ||
        !(exact && manifest.KeepPdf ? new List<int>() :
             options.ResolvePages(manifest.TotalPages)).SequenceEqual(manifest.ImagePages)))
        throw new InvalidDataException("Invalid publication manifest.");
      // All media remain represented by contiguous 1-based PDF mappings.
      var next = 1; var index = 0;
      foreach (var medium in manifest.Media)
      {
        if (medium.MediumIndex != index || medium.FirstPage != next || medium.PageCount < 1 ||
          manifest.KeepPdf != medium.PdfOrdinal.HasValue || medium.PdfOrdinal.HasValue &&
          !input.Artifacts.Any(a => a.Kind == SelectionListArtifactKind.ViewPdf &&
            a.PageNumber == medium.PdfOrdinal.Value && a.ContentType == "application/pdf"))
          throw new InvalidDataException("Invalid PDF page mapping.");
        // Checked addition throws instead of wrapping when page counts are huge.
        next = checked(next + medium.PageCount);
        index++;
      }
      // Do not trust a persisted or exported list to enumerate itself: every
      // retained page must carry one immutable image.
      if (next != manifest.TotalPages + 1 || !input.Artifacts.Where(a => a.Kind == SelectionListArtifactKind.PageImage)
        .Select(a => a.PageNumber).Order().SequenceEqual(manifest.ImagePages))
        throw new InvalidDataException("Incomplete publication page mapping.");
      return manifest;
    }

    /// <summary>Stream every retained artifact and check its length and hash.</summary>
    public void VerifyArtifacts(IEnumerable<SelectionListValidationArtifact> artifacts, CancellationToken ct = default)
    {
      // Length is compared first, so a file of the wrong size fails without being hashed. The hash
      // uses the same lowercase hex form that Publish recorded.
      foreach (var artifact in artifacts)
      {
        ct.ThrowIfCancellationRequested();
        using var stream = files.OpenRead(artifact.StoragePath);
        if (stream.Length != artifact.ByteLength || Hash(stream) != artifact.Sha256) throw new InvalidDataException($"Published {artifact.Kind} artifact is damaged.");
      }
    }

    /// <summary>Retrieve an extracted field value by name.</summary>
    public static string? Field(WorkflowDocument doc, string name) => string.IsNullOrWhiteSpace(name) ? null
      : doc.ExtractionResults.Results.FirstOrDefault(x => string.Equals(x.ExtractionField?.Name, name, StringComparison.Ordinal))?.Value;
    /// <summary>
    /// Each profile mapping can add at most one candidate, in profile order. A process key must
    /// match exactly one catalog process, and SingleOrDefault throws when two processes share a
    /// key.
    /// </summary>
    private static List<SelectionListValidationCandidate> Candidates(WorkflowDocument doc, SelectionListValidationSettings profile, SelectionListCatalog catalog)
    {
      var output = new List<SelectionListValidationCandidate>();
      foreach (var mapping in profile.Candidates)
      {
        // A mapping whose class field is blank or absent is skipped rather than rejected.
        var key = Field(doc, mapping.ClassKeyField); if (string.IsNullOrWhiteSpace(key)) continue;
        var process = catalog.Processes.SingleOrDefault(x => x.ProcessKey == key) ?? throw new InvalidDataException($"Unknown candidate process '{key}'.");
        var subtype = Field(doc, mapping.SubclassKeyField); if (string.IsNullOrWhiteSpace(subtype)) subtype = null;
        // A blank subtype counts as none. A given subtype must be one of its process's subprocess
        // keys.
        if (!string.IsNullOrEmpty(subtype) && !process.Subprocesses.Any(x => x.SubprocessKey == subtype)) throw new InvalidDataException("Candidate subtype does not belong to its process.");
        var rawScore = Field(doc, mapping.ScoreField); double? score = null;
        if (!string.IsNullOrWhiteSpace(rawScore))
        {
          // Scores parse in invariant culture without thousands separators, so "87.5" passes while
          // "87,5" throws. A percentage scale also rejects values outside 0 to 100, such as "120".
          if (!double.TryParse(rawScore, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedScore) || !double.IsFinite(parsedScore) || mapping.ScoreScale == SelectionListScoreScale.Percentage && (parsedScore < 0 || parsedScore > 100)) throw new InvalidDataException("Candidate score does not match its configured scale.");
          score = parsedScore;
        }
        // The first mapping for a class and subclass pair wins. A later mapping for the same pair
        // is dropped even if its score differs.
        if (!output.Any(x => x.ClassKey == key && x.SubclassKey == subtype)) output.Add(new SelectionListValidationCandidate(key, subtype, score,
          mapping.ScoreScale, mapping.ScoreField, Field(doc, mapping.WorkProcessStatusField), Field(doc, mapping.WorkProcessReasonField)));
      }
      return output;
    }
    /// <summary>
    /// Both overloads return lowercase hex SHA-256, so hashes taken from bytes and from streams of
    /// the same content compare equal.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    private static string Hash(Stream stream) => Convert.ToHexStringLower(SHA256.HashData(stream));
    /// <summary>
    /// Canonical form sorts object properties by ordinal name, keeps array order and rewrites
    /// numbers through double without whitespace. For example, {"b":1.0,"a":[2,1]} becomes
    /// {"a":[2,1],"b":1}. Strings, booleans and nulls are copied unchanged.
    /// </summary>
    private static byte[] CanonicalJson(string json)
    {
      using var document = JsonDocument.Parse(json);
      using var stream = new MemoryStream(); using var writer = new Utf8JsonWriter(stream);
      void Write(JsonElement item)
      {
        if (item.ValueKind == JsonValueKind.Object)
        {
          writer.WriteStartObject();
          foreach (var property in item.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal)) { writer.WritePropertyName(property.Name); Write(property.Value); }
          writer.WriteEndObject();
        }
        else if (item.ValueKind == JsonValueKind.Array) { writer.WriteStartArray(); foreach (var child in item.EnumerateArray()) Write(child); writer.WriteEndArray(); }
        else if (item.ValueKind == JsonValueKind.Number) writer.WriteNumberValue(item.GetDouble());
        else item.WriteTo(writer);
      }
      Write(document.RootElement);
      // The writer buffers internally, so it must be flushed before the stream's bytes are taken.
      writer.Flush();
      return stream.ToArray();
    }

    /// <summary>Render and publish the neutral validation document with its page images and sidecars.</summary>
    private (List<SelectionListValidationArtifact> Artifacts, SelectionListPublicationManifest Manifest) PublishDocument(
      WorkflowDocument source, string publication, SelectionListPublicationOptions options, CancellationToken ct)
    {
      // Every published storage path is recorded in ownedPaths so a failure can delete it. The
      // ordinals dictionary numbers artifacts of each kind when no page is given.
      var artifacts = new List<SelectionListValidationArtifact>(); var ownedPaths = new List<string>();
      var ordinals = new Dictionary<SelectionListArtifactKind, int>();
      // The copy is detached from parent and children so only this document is published.
      var copy = SelectionListDocumentStorage.Copy(source); copy.Parent = null; copy.Children = [];
      // Native image sidecars from the original container are never trusted as downstream evidence.
      copy.InventoryOrfFileName = null; copy.InventoryOrfMediaSources = [];
      // Keyed by local source path, ignoring case, so media that share one file publish a single
      // PDF.
      var pdfOrdinals = new Dictionary<string, (string Path, int Ordinal)>(StringComparer.OrdinalIgnoreCase);
      var manifest = new SelectionListPublicationManifest { Version = 2,
        DocumentFormat = "selection-list-document-v1",
        ImageStorage = options.KeepPdf ? "claim-cache" : "publication",
        RenderProfile = "abbyy-color-low-v1", IncludeOcr = options.IncludeOcr, KeepPdf = options.KeepPdf, PageRange = options.NormalizedRange };
      // A unique scratch folder holds rendered pages, sidecars and the document file, and the
      // finally removes it recursively.
      var temp = Path.Combine(Path.GetTempPath(), "Brateria.SelectionList", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(temp);
      try
      {
        var sourcePaths = new List<string>(); var nativePdfs = new List<bool>();
        // First pass: a medium counts as PDF when "%PDF-" appears in its first 1024 bytes. Pages
        // are then counted with Aspose.Pdf or as ImageMagick frames. For example, a 3-page PDF
        // followed by a 1-frame image gives ranges starting at 1 and 4 and a total of 4.
        for (var m = 0; m < copy.Media.Count; m++)
        {
          ct.ThrowIfCancellationRequested();
          var medium = copy.Media[m]; var path = files.GetLocalPath(medium.FileName);
          using (var input = files.OpenRead(medium.FileName))
          {
            var candidate = new byte[1024]; var length = input.ReadAtLeast(candidate, 5, false);
            nativePdfs.Add(candidate.AsSpan(0, length).IndexOf("%PDF-"u8) >= 0);
          }
          // With KeepPdf, every medium must be a PDF. The check runs per medium before its pages
          // are counted.
          if (options.KeepPdf && !nativePdfs[^1])
            throw new InvalidDataException($"Keep PDF requires a valid PDF for medium {m + 1}. Configure PDF conversion before Prepare selection-list validation.");
          sourcePaths.Add(path);
          int pageCount;
          if (nativePdfs[^1]) { using var pdf = new Aspose.Pdf.Document(path); pageCount = pdf.Pages.Count; }
          else pageCount = MagickImageInfo.ReadCollection(path).Count();
          if (pageCount == 0) throw new InvalidDataException("The document has no viewable pages.");
          manifest.Media.Add(new SelectionListPublicationMedium { MediumIndex = m,
            FirstPage = manifest.TotalPages + 1, PageCount = pageCount });
          manifest.TotalPages = checked(manifest.TotalPages + pageCount);
        }
        // Pages are resolved only after all media are counted, because the range refers to page
        // numbers across the whole document.
        manifest.ImagePages = options.KeepPdf ? [] : options.ResolvePages(manifest.TotalPages);
        var retained = manifest.ImagePages.ToHashSet();
        foreach (var manifestMedium in manifest.Media)
        {
          ct.ThrowIfCancellationRequested();
          var outputMedium = copy.Media[manifestMedium.MediumIndex];
          var originalMedium = source.Media[manifestMedium.MediumIndex];
          var pages = new List<ValidationPage>();
          // Second pass: the global page is FirstPage plus the zero-based local page. Pages
          // outside the retained set are skipped, so a medium can end with no validation pages.
          for (var localPage = 0; localPage < manifestMedium.PageCount; localPage++)
          {
            var page = manifestMedium.FirstPage + localPage;
            if (!retained.Contains(page)) continue;
            ct.ThrowIfCancellationRequested();
            var output = Path.Combine(temp, $"page-{page}.jpg");
            ValidationPage validationPage;
            if (nativePdfs[manifestMedium.MediumIndex])
            {
              using var creator = new AsposeValidationPageCreator();
              validationPage = creator.ProcessColorLowPage(sourcePaths[manifestMedium.MediumIndex], localPage, output);
            }
            else
            {
              // Image media render one frame at the color-low size as JPEG at quality 75.
              var settings = new MagickReadSettings { FrameIndex = (uint)localPage, FrameCount = 1 };
              using var image = new MagickImage(sourcePaths[manifestMedium.MediumIndex], settings);
              var (width, height) = AsposeValidationPageCreator.ColorLowSize((int)image.Width, (int)image.Height);
              image.Resize((uint)width, (uint)height);
              image.Quality = 75;
              image.Write(output, MagickFormat.Jpeg);
              validationPage = new ValidationPage(output, localPage);
            }
            // The content type comes from the format ImageMagick detects in the written file, not
            // its extension. Any other format aborts the publication.
            var detectedImage = new MagickImageInfo(files.GetLocalPath(validationPage.FileName));
            var contentType = detectedImage.Format switch
            {
              MagickFormat.Jpeg => "image/jpeg",
              MagickFormat.Png => "image/png",
              MagickFormat.WebP => "image/webp",
              _ => throw new InvalidDataException("Validation pages must be JPEG, PNG or WebP images.")
            };
            // The global page number becomes the ordinal, so page-image artifacts carry the
            // numbers ReadManifest compares with ImagePages. Thumbnails are cleared afterwards.
            validationPage.FileName = Publish(validationPage.FileName,
              SelectionListArtifactKind.PageImage, contentType, page);
            validationPage.Thumbnail = null; validationPage.ThumbnailWidth = validationPage.ThumbnailHeight = 0;
            pages.Add(validationPage);
          }
          outputMedium.ValidationPages = pages;
          // OCR results are taken from the source medium, serialised to a sidecar and published
          // with the medium index as ordinal.
          if (options.IncludeOcr && originalMedium.OcrResults?.Count > 0)
          {
            var sidecar = Path.Combine(temp, $"ocr-{manifestMedium.MediumIndex}.json");
            Crypto.SerializeOcrResults(sidecar, originalMedium.OcrResults);
            outputMedium.OcrResultsExportFile = Publish(sidecar, SelectionListArtifactKind.OcrResults,
              "application/json", manifestMedium.MediumIndex);
          }
          else
          {
            // Native OCR files from the original container must never be copied
            // into the neutral publication. Preserve an explicit sidecar only.
            outputMedium.OcrResultsExportFile = options.IncludeOcr && !string.IsNullOrWhiteSpace(outputMedium.OcrResultsExportFile)
              ? Publish(outputMedium.OcrResultsExportFile, SelectionListArtifactKind.OcrResults,
                  "application/json", manifestMedium.MediumIndex)
              : null;
          }
          // Inline OCR is emptied so recognition data travels only as published sidecars. The page
          // count comes from the manifest.
          outputMedium.OcrResults = [];
          outputMedium.PageCount = manifestMedium.PageCount;
          // With KeepPdf, the first medium for a source path publishes its file as a ViewPdf with
          // its own index as ordinal. Later media sharing that path reuse the path and ordinal, so
          // their PdfOrdinal can name an earlier medium. Without KeepPdf, the file name is
          // cleared.
          if (options.KeepPdf)
          {
            if (!pdfOrdinals.TryGetValue(sourcePaths[manifestMedium.MediumIndex], out var pdfPublication))
            {
              pdfPublication = (Publish(outputMedium.FileName, SelectionListArtifactKind.ViewPdf,
                "application/pdf", manifestMedium.MediumIndex), manifestMedium.MediumIndex);
              pdfOrdinals.Add(sourcePaths[manifestMedium.MediumIndex], pdfPublication);
            }
            outputMedium.FileName = pdfPublication.Path;
            manifestMedium.PdfOrdinal = pdfPublication.Ordinal;
          }
          else outputMedium.FileName = null!;
          // Source derivatives are never copied into the publication.
          outputMedium.FileNameUnmodified = outputMedium.FileNameUnredacted = null;
          outputMedium.MarkdownFile = null; outputMedium.FrDocumentName = null;
        }
        // The document is written last so it references paths that are already published. It is
        // read back and checked for identity before being published as ordinal 0.
        var inputPath = Path.Combine(temp, "input.slv.json");
        SelectionListDocumentStorage.Write(inputPath, copy);
        // Read the written document back and confirm its identity.
        var stored = SelectionListDocumentStorage.Read(inputPath);
        if (stored.DocumentId != source.DocumentId || stored.DocumentIdExternalInt != source.DocumentIdExternalInt)
          throw new InvalidDataException("WFD identity changed during publication.");
        Publish(inputPath, SelectionListArtifactKind.WorkflowDocument, "application/json", 0);
        return (artifacts, manifest);
      }
      catch { foreach (var path in ownedPaths) files.Delete(path); throw; }
      finally { Directory.Delete(temp, true); }
      // The ordinal is the given page, or else the next counter value for the kind, and the
      // counter becomes ordinal plus one either way. For example, pages 3 and 5 give ordinals 3
      // and 5. The target name is the kind's numeric value, a dash, the ordinal and the extension.
      // CreateNew refuses an existing file, and the bytes are flushed to disk before Publish. The
      // hash and length are read back from the published path.
      string Publish(string path, SelectionListArtifactKind kind, string contentType, int? page = null)
      {
        ct.ThrowIfCancellationRequested();
        var ordinal = page ?? ordinals.GetValueOrDefault(kind); ordinals[kind] = ordinal + 1;
        var ext = kind is SelectionListArtifactKind.ViewPdf ? ".pdf" : Path.GetExtension(path);
        var final = Path.Combine(publication, $"{(int)kind}-{ordinal}{ext}");
        var mutable = files.GetLocalWritePath(final);
        Directory.CreateDirectory(Path.GetDirectoryName(mutable)!);
        ownedPaths.Add(final);
        using (var input = files.OpenRead(path)) using (var output = new FileStream(mutable, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
          input.CopyTo(output); output.Flush(true);
        }
        files.Publish(mutable, final);
        using var inputRead = files.OpenRead(final);
        artifacts.Add(new() { Kind = kind, PageNumber = ordinal, StoragePath = final, Sha256 = Hash(inputRead), ByteLength = inputRead.Length, ContentType = contentType });
        return final;
      }
    }
}
