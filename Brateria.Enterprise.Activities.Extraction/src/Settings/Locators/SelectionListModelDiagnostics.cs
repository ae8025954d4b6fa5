/*
 * Collects per-document test results for one captured selection-list model snapshot and exports
 * them as a pseudonymised ZIP of JSON and CSV diagnostics. The constructor freezes model identity
 * and hybrid and additional-signal settings, Add checks each result against that snapshot and
 * against the first stored row before keeping it, and Complete seals the run once the expected
 * number of rows is present. LoadLocalKey supplies a per-user 32-byte key that WriteZip uses to
 * HMAC normalised document paths into document IDs, so the export carries identifiers rather than
 * paths. WriteZip writes the whole archive to a temporary file and moves it over the destination
 * only after the archive is finished. Labels, references, statuses, reasons and versions pass
 * through pattern checks or fixed lists, and anything that does not match is hashed or replaced
 * before it is written.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Holds a fixed snapshot of model settings plus the accepted rows; Add and Complete change state,
/// and WriteZip only reads it.
/// </summary>
public sealed class SelectionListModelDiagnostics
{
    /// <summary>
    /// Stored as a full path, or "" when no root was given; it is hashed into datasetRef in
    /// run.json and is never written out directly.
    /// </summary>
    private readonly string localDocumentRoot;
    private readonly string modelId;
    private readonly string versionId;
    private readonly string manifestHash;
    private readonly string textProfileRef;
    private readonly string selectedMethod;
    /// <summary>
    /// Copied from the manifest file map at construction, so later changes to that map do not reach
    /// model.json.
    /// </summary>
    private readonly Dictionary<string,string> modelHashes;
    /// <summary>
    /// Per-label training counts from the hybrid artifact; empty when there is no hybrid, in which
    /// case the per-label export leaves training columns blank.
    /// </summary>
    private readonly TrainingLabelSupport[] support;
    private readonly bool hasHybrid;
    private readonly bool automaticGroups;
    private readonly string additionalSignalsMode;
    private readonly string? additionalSignalsHash;
    private readonly int additionalRuleCount;
    private readonly int selectedCount;
    private readonly int includedCount;
    /// <summary>
    /// One entry per accepted test result, in the order Add was called; the document IDs in every
    /// export are produced in this same order.
    /// </summary>
    private readonly List<Row> rows=[];
    /// <summary>
    /// Captured when the diagnostics object is created, not when the export is written.
    /// </summary>
    private readonly DateTime startedUtc=DateTime.UtcNow;
    /// <summary>
    /// A new GUID in "N" form (32 hex digits, no dashes), so each diagnostics instance gets its own
    /// run identifier in run.json.
    /// </summary>
    private readonly string runId=Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set only by Complete; once true, Add refuses more rows, and run.json records the value.
    /// </summary>
    private bool complete;
    public int Count=>rows.Count;

    public SelectionListModelDiagnostics(ModelSnapshot snapshot,string documentRoot,int selected,
        int included,PredictionMethod method,string textProfile)
    {
        // Whitespace or null roots become "" instead of being resolved, because Path.GetFullPath
        // would throw on them.
        localDocumentRoot=string.IsNullOrWhiteSpace(documentRoot)?"":Path.GetFullPath(documentRoot);
        modelId=snapshot.Manifest.ModelId;versionId=snapshot.Manifest.VersionId;
        manifestHash=snapshot.ManifestHash;
        modelHashes=new(snapshot.Manifest.Files);
        textProfileRef=ModelJson.Hash(textProfile);
        // Any method other than Hybrid is recorded as "svm"; Add later requires each component
        // prediction to report this same string.
        selectedMethod=method==PredictionMethod.Hybrid?"hybrid":"svm";
        // Both flags depend on the hybrid artifact; without one, automaticGroups is false because
        // the null-conditional result is not true.
        hasHybrid=snapshot.Hybrid!=null;automaticGroups=snapshot.Hybrid?.AutomaticGroupingApplied==true;
        // When no hybrid or signals configuration exists, the mode is reported as "disabled" and
        // the rule count as zero.
        additionalSignalsMode=snapshot.Hybrid?.Signals?.Mode??"disabled";
        additionalSignalsHash=snapshot.Hybrid?.Signals?.ConfigurationHash;
        additionalRuleCount=snapshot.Hybrid?.Signals?.RuleCount??0;
        this.support=snapshot.Hybrid?.TrainingSupport??Array.Empty<TrainingLabelSupport>();
        selectedCount=selected;this.includedCount=included;
    }

    /// <summary>
    /// Stores one test result as a Row after checking that it came from the captured model and that
    /// the fusion and crossmatch setup has not changed since the first row.
    /// </summary>
    public void Add(string localPath,SelectionListModelTestResult result)
    {
        var p=result.Actual.OutputPrediction;
        // The component checked against the snapshot is the fusion's original prediction if
        // present, else the crossmatch primary, else the plain prediction; the output prediction
        // can differ from all of these.
        var component=result.Actual.Fusion?.Original??result.Actual.Crossmatch?.Primary??result.Actual.Prediction;
        // Also rejects rows after Complete and rows without component diagnostics, because every
        // export reads Row.Trace.
        if(complete||component.ModelId!=modelId||component.VersionId!=versionId||
            component.Method!=selectedMethod||component.Diagnostics is null)
            throw new InvalidDataException("Test diagnostics do not match the captured model. Run the test again.");
        // Compares only against the first row: a null binding on both sides counts as equal, so a
        // run mixing fused and unfused results is rejected here.
        if(rows.Count>0 && rows[0].Fusion?.Binding.ModelId!=result.Actual.Fusion?.Binding.ModelId)
            throw new InvalidDataException("The classifier or fusion policy changed during this test. Run it again.");
        // Any difference in mapping hash, secondary manifest hash or mode from the first row
        // aborts, which keeps crossmatch.json describing one configuration.
        if(rows.Count>0 && (rows[0].Crossmatch?.MappingHash!=result.Actual.Crossmatch?.MappingHash ||
                rows[0].Crossmatch?.SecondaryManifestHash!=result.Actual.Crossmatch?.SecondaryManifestHash ||
                rows[0].Crossmatch?.Mode!=result.Actual.Crossmatch?.Mode))
            throw new InvalidDataException("The secondary model, mapping or crossmatch mode changed during this test. Run it again.");
        // When a script audit is present the reason becomes "SCRIPT_RESULT" and the work-process
        // result is replaced by the script output, tagged with the same reason and method
        // "Script".
        rows.Add(new(Path.GetFullPath(localPath),result.Expected,result.IsLabelled,p.ProcessKey,
            [.. p.TopThree],p.Score,p.Margin,p.DecisionStatus,result.Actual.ScriptAudit is null?p.Reason:"SCRIPT_RESULT",
            component.Diagnostics)
        {
            Fusion=result.Actual.Fusion,
            Crossmatch=result.Actual.Crossmatch,
            ExpectedWorkProcessKey=result.Golden?.ExpectedWorkProcessKey,
            Script=result.Actual.ScriptAudit,
            WorkProcess=result.Actual.ScriptAudit is null?result.Actual.WorkProcess:
                result.Actual.OutputWorkProcess with{Reason="SCRIPT_RESULT",Method="Script"},
            WorkComparison=result.Actual.WorkProcessComparison,
            ProposedWorkKeys=[.. new[]{"","2","3"}.Select(s=>result.Actual.GetValue("SuggestedWorkProcessKey"+s))],
            ProposedWorkStatuses=[.. new[]{"","2","3"}.Select(s=>result.Actual.GetValue("WorkProcessStatus"+s))],
            CandidateFilter=result.Actual.CandidateTypeFilterApplied,
            CandidateValues=result.Actual.CandidateTypeValueCount,
            CandidateModelMatches=result.Actual.CandidateTypeModelMatchCount,
            AllowedProcessKeys=[.. result.Actual.CandidateTypeAllowedProcessKeys]});
    }

    /// <summary>
    /// Seals the run only when exactly the expected number of included documents has been added;
    /// Add then rejects further results.
    /// </summary>
    public void Complete()
    {
        if(rows.Count!=includedCount) throw new InvalidDataException("The diagnostic test is incomplete.");
        complete=true;
    }

    /// <summary>
    /// Returns the per-user 32-byte HMAC key, creating it on first use; the same key gives the same
    /// document IDs across exports.
    /// </summary>
    public static byte[] LoadLocalKey(string? folder=null)
    {
        // Without a folder argument the key lives under the local application data folder, so it
        // is tied to the user profile.
        folder??=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brateria","SelectionListDiagnostics");
        Directory.CreateDirectory(folder);
        string path=Path.Combine(folder,"identity.key");
        if(!File.Exists(path))
        {
            // The new key is written to a uniquely named temporary file first, so the key path
            // never holds a partially written file.
            string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                File.WriteAllBytes(temporary,RandomNumberGenerator.GetBytes(32));
                // If another process created the key between the existence check and this move,
                // the move fails with IOException; that is ignored and the other process's key is
                // used.
                try{File.Move(temporary,path);}catch(IOException)when(File.Exists(path)){}
            }
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        byte[] value=File.ReadAllBytes(path);
        // Any file that is not exactly 32 bytes is rejected rather than replaced, because a new
        // key would change every document ID.
        if(value.Length!=32)
            throw new InvalidDataException("The local diagnostics identity key is invalid. Restore it to keep exports comparable.");
        return value;
    }
    /// <summary>
    /// Builds the whole export; it requires at least one row and a 32-byte key, but does not
    /// require Complete, and records the completion flag in run.json instead.
    /// </summary>
    public void WriteZip(string path,byte[] key,CancellationToken ct=default)
    {
        if(rows.Count==0 || key is null || key.Length!=32)
            throw new InvalidOperationException("Run a document test before exporting diagnostics.");
        string destination=Path.GetFullPath(path),temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Each document ID is the HMAC of the normalised full path, so paths differing only by
        // case, slash direction or trailing separators get the same ID, for example "c:/a/x.pdf"
        // and "C:\A\X.PDF".
        var ids=rows.Select(r=>Document(key,r)).ToArray();
        // Duplicate IDs would merge documents across files, so the export stops before anything is
        // written.
        if(ids.Distinct().Count()!=ids.Length) throw new InvalidDataException("The test contains duplicate document identities. Run it again with a unique file selection.");
        try
        {
            // CreateNew on a GUID-suffixed name ensures this call owns the temporary file; the
            // destination is only touched by the final move.
            ct.ThrowIfCancellationRequested();using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var zip=new ZipArchive(stream,ZipArchiveMode.Create))
            {
                // run.json: unrecognised documents are the selected ones not included, and the
                // method label gives crossmatch precedence over fusion, with the captured method
                // as the fallback.
                Entry("run.json",new{schemaVersion=1,runId,startedUtc,complete,selectedDocuments=selectedCount,
                    includedDocuments=includedCount,recognisedDocuments=rows.Count,unrecognisedDocuments=selectedCount-includedCount,
                    method=rows.Any(r=>r.Crossmatch!=null)?"crossmatch":rows.Any(r=>r.Fusion!=null)?"svm-bert-fusion":selectedMethod,
                    additionalSignalsMode,additionalSignalsConfigurationHash=additionalSignalsHash,
                    documentsWithAdditionalSignals=rows.Count(r=>r.Trace.AdditionalSignals?.Hits.Length>0),
                    additionalRulesConfigured=1,additionalRuleCount,
                    documentsWithAdditionalRuleDiagnostics=rows.Count(r=>r.Trace.AdditionalSignals?.RuleDiagnostics!=null),
                    documentsWithCandidateFilter=rows.Count(r=>r.CandidateFilter),
                    componentRankings="unfiltered; selected predictions include the per-document candidate script filter",
                    localKeyRef=ModelJson.Hash(key),datasetRef=Hmac(key,"dataset-v1\n"+NormaliseBatchFolder(localDocumentRoot)),
                    textProfileRef,manifestSha256=manifestHash,modelVersion=SafeVersion(versionId),
                    exported="Process and work-process identifiers, predictions, numeric scores and hashed catalog-signal references only. No source text, vocabulary, paths or filenames.",
                    containsSourceText=false});
                // One proposal per entry of the selected top list, paired by rank with the
                // work-process key and status; ElementAtOrDefault yields null when fewer work
                // values exist.
                Entry("classification-proposals.json",new{schemaVersion=1,
                    documents=rows.Select((r,i)=>new{documentId=ids[i],proposals=r.Top.Select((main,rank)=>new{
                        main=Label(main),
                        workProcess=Label(r.ProposedWorkKeys.ElementAtOrDefault(rank)),
                        status=r.ProposedWorkStatuses.ElementAtOrDefault(rank)})})});
                // Written only if at least one row has a script audit, and lists only those rows.
                if(rows.Any(r=>r.Script!=null))
                    Entry("after-classify-script.json",new{schemaVersion=1,scriptResultUsed=false,excluded="Original component predictions remain calibration inputs. Free text is hashed. Script acceptance is a custom decision.",
                        documents=rows.Select((r,i)=>new{documentId=ids[i],script=r.Script}).Where(x=>x.script!=null)});
                // Written only if at least one row has crossmatch evidence; the index is carried
                // along so each entry keeps its document ID.
                if(rows.Any(r=>r.Crossmatch!=null))
                    Entry("crossmatch.json",new{schemaVersion=1,completedDocumentsOnly=false,algorithmVersion="reciprocal-ranks-v1",
                        documents=rows.Select((r,i)=>new{r,i}).Where(x=>x.r.Crossmatch!=null).Select(x=>new{documentId=ids[x.i],mode=x.r.Crossmatch!.Mode.ToString(),x.r.Crossmatch.MappingHash,
                            x.r.Crossmatch.PrimaryManifestHash,x.r.Crossmatch.SecondaryManifestHash,
                            primaryTop=x.r.Crossmatch.Primary.TopThree.Select(Label),secondaryTop=x.r.Crossmatch.SecondaryModel.TopThree.Select(Label),
                            primaryDistribution=(x.r.Crossmatch.Primary.ScoreLabels??Array.Empty<string>()).Zip(x.r.Crossmatch.Primary.Scores,(label,score)=>new{label=Label(label),score}),
                            secondaryDistribution=(x.r.Crossmatch.SecondaryModel.ScoreLabels??Array.Empty<string>()).Zip(x.r.Crossmatch.SecondaryModel.Scores,(label,score)=>new{label=Label(label),score}),
                            secondaryFinalTop=x.r.Crossmatch.SecondaryFinal.TopThree.Select(Label),secondaryRanking=x.r.Crossmatch.SecondaryRanking.Select(Label),
                            x.r.Crossmatch.SecondaryScript,x.r.Crossmatch.SecondaryWork.Status,
                            secondaryWork=x.r.Crossmatch.SecondaryWork.Candidates.Select(c=>Label(c.Key)),
                            x.r.Crossmatch.Decision,finalTop=x.r.Top.Select(Label),x.r.Script,expected=Label(x.r.Expected),
                            expectedWorkProcess=Label(x.r.ExpectedWorkProcessKey)})});
                // The model ID is exported only as a hash; versions that do not match the expected
                // pattern are hashed too.
                Entry("model.json",new{manifestSha256=manifestHash,modelRef=ModelJson.Hash(modelId),version=SafeVersion(versionId),files=modelHashes,
                    hasHybridArtifact=hasHybrid,automaticGroupsApplied=automaticGroups,supportAvailable=hasHybrid,
                    training=support.Select(s=>new{label=Label(s.Label),s.Documents,s.Families})});
                // "selected" and "svm" are always evaluated; "hybrid" and "catalog" need a hybrid
                // artifact, and "base" and "bert" are added when any row used fusion.
                string[] methods=hasHybrid?["selected","svm","hybrid","catalog"]:["selected","svm"];
                if(rows.Any(r=>r.Fusion!=null)) methods=[..methods,"base","bert"];
                // Metrics use labelled rows only; "accepted" means labelled rows whose decision
                // status is exactly "AutoMatch".
                var labelled=rows.Where(r=>r.Labelled).ToArray();var accepted=labelled.Where(r=>r.Status=="AutoMatch").ToArray();
                var summary=methods.ToDictionary(m=>m,m=>(object)Metrics(labelled,m));
                // Work-process scoring covers rows with an expected work-process key whose
                // recognition was not disabled.
                var actualWork=rows.Where(r=>!string.IsNullOrEmpty(r.ExpectedWorkProcessKey) && r.WorkProcess.Status!="Disabled").ToArray();
                var selectedWork=actualWork.Where(r=>Correct(r,"selected")).ToArray();
                // Rates are null when their denominator is zero; for example 10 scored rows with 8
                // correct main processes and 6 correct work processes give
                // accuracyAmongCorrectMainProcesses 0.75 and fullCombinationAccuracy 0.6.
                Entry("work-process-summary.json",new{labelledDocuments=actualWork.Length,correctMainProcesses=selectedWork.Length,
                    resolvedDocuments=actualWork.Count(r=>r.WorkProcess.Status=="Resolved"),
                    resolvedWorkProcessRate=actualWork.Length==0?null:(double?)Ratio(actualWork.Count(r=>r.WorkProcess.Status=="Resolved"),actualWork.Length),
                    resolvedRateAmongCorrectMainProcesses=selectedWork.Length==0?null:(double?)Ratio(selectedWork.Count(r=>r.WorkProcess.Status=="Resolved"),selectedWork.Length),
                    accuracyAmongCorrectMainProcesses=selectedWork.Length==0?null:(double?)Ratio(selectedWork.Count(IsCorrect),selectedWork.Length),
                    fullCombinationAccuracy=actualWork.Length==0?null:(double?)Ratio(selectedWork.Count(IsCorrect),actualWork.Length),
                    mainAcceptanceCertifiesWorkProcess=false,
                    note="Unresolved and ambiguous work processes count as incorrect. Main-process acceptance never certifies a work process."});
                // A single Single() candidate is taken for resolved rows, so a resolved result
                // must carry exactly one candidate or the export throws.
                using(var w=Csv("work-processes.csv",["DocumentId","ExpectedProcessKey","SuggestedProcessKey",
                    "ExpectedWorkProcessKey","SuggestedWorkProcessKey","SourceRecordId","WorkProcessStatus","Candidates","FullCombinationCorrect"]))
                for(int i=0;i<rows.Count;i++)
                {
                    ct.ThrowIfCancellationRequested();var r=rows[i];var selected=r.WorkProcess.Status=="Resolved"?r.WorkProcess.Candidates.Single():null;
                    Line(w,ids[i],Label(r.Expected),Label(r.Top.FirstOrDefault()),Label(r.ExpectedWorkProcessKey),Label(selected?.Key),
                        Label(selected?.SourceRecordId),r.WorkProcess.Status,
                        string.Join("|",r.WorkProcess.Candidates.Select(c=>Label(c.Key))),
                        !string.IsNullOrEmpty(r.ExpectedWorkProcessKey) && r.WorkProcess.Status!="Disabled"
                        ?(Correct(r,"selected")&&IsCorrect(r) ):null);
                }
                // Summary over only those rows that carry a work-process comparison.
                Entry("work-process-comparison.json",WorkProcessEvaluation.Summary(rows.Where(r=>r.WorkComparison!=null).Select(r=>r.WorkComparison!)));
                using(var w=Csv("work-process-ranking.csv",["DocumentId","Method","Status","Reason","Margin","Rank","WorkProcessKey","Score","StrongEvidence"]))
                for(int i=0;i<rows.Count;i++)
                {
                    // Prefers the ranked comparison result when present, else the live
                    // work-process result; ranks are written starting at one.
                    var suggestion=rows[i].WorkComparison?.Ranked??rows[i].WorkProcess;
                    foreach(var(candidate,rank) in suggestion.RankedCandidates.Select((c,rank)=>(c,rank)))
                    {
                        Line(w,ids[i],suggestion.Method,suggestion.Status,suggestion.Reason,suggestion.Margin,rank+1,
                            Label(candidate.Key),candidate.Score,candidate.StrongEvidence);
                    }
                }
                using(var w=Csv("work-process-signals.csv",["DocumentId","WorkProcessKey","RuleRef","FamilyRef","Page","Contribution","Reason"]))
                for(int i=0;i<rows.Count;i++)
                {
                    // Evidence comes from the same source chosen for the ranking file, so both
                    // files describe the same prediction.
                    var evidencePrediction=rows[i].WorkComparison?.Ranked??rows[i].WorkProcess;
                    foreach(var evidence in evidencePrediction.Evidence)
                        Line(w,ids[i],Label(evidence.WorkProcessKey),evidence.RuleRef,evidence.FamilyRef,evidence.Page,evidence.Contribution,evidence.Reason);
                }
                // Written only when fusion was used; bindings are reduced to one per (PairId,
                // ModelId), taken from the first row with that pair.
                if(rows.Any(r=>r.Fusion!=null))
                    Entry("fusion.json",new{candidate="svm-bert-fusion",bertRecipe="svm-bert-covered-top3-rank-v2",
                        bindings=rows.Where(r=>r.Fusion!=null).GroupBy(r=>(r.Fusion!.Binding.PairId,r.Fusion.Binding.ModelId)).Select(g=>g.First()).Select(r=>new{
                            r.Fusion!.Binding.PairId,r.Fusion.Binding.ModelId,method=r.Fusion.Binding.SourceMethod,
                            svmManifestSha256=r.Fusion.Binding.SvmManifestSha256,bertFilesSha256=r.Fusion.Binding.BertFilesSha256,
                            r.Fusion.Binding.Recipe,
                            labels=r.Fusion.Binding.BertActiveLabels.Select(Label).ToArray()}).ToArray(),
                        documentsAccepted=labelled.Count(r=>Correct(r,"selected")&&!Correct(r,"base")),
                        documentsDeclined=labelled.Count(r=>Correct(r,"base")&&!Correct(r,"selected")),
                        documents=rows.Select((r,i)=>new{documentId=ids[i],
                            @base=Top(r,"base"),fusion=Top(r,"bert"),final=r.Top,
                            bertScores=r.Fusion==null?null:r.Fusion.Evidence.Labels.Zip(r.Fusion.Evidence.BertScores,(label,score)=>new{label=Label(label),score}),
                            bertUnknown=r.Fusion?.Evidence.BertUnknown,
                            svmAvailable=r.Fusion?.Evidence.SvmAvailable,
                            bertAvailable=r.Fusion?.Evidence.BertAvailable})});
                // Coverage divides AutoMatch rows by all rows, labelled or not, while autoAccuracy
                // compares Expected with the accepted key among labelled AutoMatch rows.
                Entry("summary.json",new{methods=summary,
                    documentsHybridCorrectSvmIncorrect=hasHybrid?labelled.Count(r=>!Correct(r,"svm")&&Correct(r,"hybrid")):(int?)null,
                    documentsSvmCorrectHybridIncorrect=hasHybrid?labelled.Count(r=>Correct(r,"svm")&&!Correct(r,"hybrid")):(int?)null,
                    selectedCoverage=Ratio(rows.Count(r=>r.Status=="AutoMatch"),rows.Count),automaticLabelledDocuments=accepted.Length,
                    autoAccuracyAmongAccepted=accepted.Length==0?null:(double?)Ratio(accepted.Count(r=>Same(r.Expected,r.Accepted)),accepted.Length),
                    hybridComparisonAvailable=hasHybrid,
                    note="Component results are ranking diagnostics, not automatic acceptance decisions or independent statistical evidence."});
                // One line per document; Correct and Top3Correct are blank for unlabelled rows,
                // ModelRef holds the manifest hash, and the catalog-match column holds the number
                // of allowed process keys.
                using(var w=Csv("results.csv",["DocumentId","ExpectedProcessKey","Labelled","Method","Suggested1","Suggested2","Suggested3","AcceptedProcessKey","Decision","Reason","Score","Margin","Correct","Top3Correct","Svm1","Svm2","Svm3","Hybrid1","Hybrid2","Hybrid3","Catalog1","Catalog2","Catalog3","NonzeroFeatures","ModelRef","CandidateTypeFilterApplied","CandidateTypeValueCount","CandidateTypeCatalogMatchCount","CandidateTypeModelMatchCount"]))
                for(int i=0;i<rows.Count;i++)
                {
                    // Component top lists are taken unfiltered from the row's trace, unlike the
                    // selected suggestions.
                    ct.ThrowIfCancellationRequested();var r=rows[i];var sv=Top(r,"svm");var h=Top(r,"hybrid");var c=Top(r,"catalog");
                    Line(w,ids[i],Label(r.Expected),r.Labelled,r.Fusion==null?selectedMethod:"svm-bert-fusion",Label(r.Top.ElementAtOrDefault(0)),Label(r.Top.ElementAtOrDefault(1)),Label(r.Top.ElementAtOrDefault(2)),
                        Label(r.Accepted),Status(r.Status),Reason(r.Reason),r.Score,r.Margin,r.Labelled?Correct(r,"selected"):null,r.Labelled?TopCorrect(r,"selected"):null,
                        Label(sv.ElementAtOrDefault(0)),Label(sv.ElementAtOrDefault(1)),Label(sv.ElementAtOrDefault(2)),
                        Label(h.ElementAtOrDefault(0)),Label(h.ElementAtOrDefault(1)),Label(h.ElementAtOrDefault(2)),
                        Label(c.ElementAtOrDefault(0)),Label(c.ElementAtOrDefault(1)),Label(c.ElementAtOrDefault(2)),r.Trace.NonzeroFeatures,manifestHash,
                        r.CandidateFilter,r.CandidateValues,r.AllowedProcessKeys.Length,r.CandidateModelMatches);
                }
                using(var w=Csv("candidate-filter.csv",["DocumentId","ProcessKey","Allowed"]))
                for(int i=0;i<rows.Count;i++)
                {
                    ct.ThrowIfCancellationRequested();var r=rows[i];
                    // Rows without the candidate-type filter produce no lines.
                    if(!r.CandidateFilter)continue;
                    var allowed=r.AllowedProcessKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // The label set is SVM labels, hybrid labels and allowed keys, sorted
                    // ordinally; Allowed is tested case-insensitively against the allowed set.
                    foreach(var label in r.Trace.SvmLabels.Union(r.Trace.Hybrid?.Labels??Array.Empty<string>()).Union(r.AllowedProcessKeys).Order(StringComparer.Ordinal))
                        Line(w,ids[i],Label(label),allowed.Contains(label));
                }
                using(var w=Csv("additional-signals.csv",["DocumentId","ProcessKey","RuleRef","CategoryRef","Page","Effect","Weight"]))
                for(int i=0;i<rows.Count;i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // One line per process key per hit; effects other than "support" and "oppose"
                    // are written as "other".
                    foreach(var h in rows[i].Trace.AdditionalSignals?.Hits??Array.Empty<AdditionalSignalHit>())
                        foreach(var k in h.ProcessKeys)
                            Line(w,ids[i],Label(k),HashReference(h.RuleRef),HashReference(h.CategoryRef),
                                h.Page,h.Effect is "support" or "oppose"?h.Effect:"other",h.Weight);
                }
                using(var w=Csv("additional-candidates.csv",["DocumentId","ProcessKey","Support","Oppose","SupportRules","OpposeRules","StructuredSupport","Categories"]))
                for(int i=0;i<rows.Count;i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Only numeric support and opposition per candidate is written; rows without
                    // additional signals add nothing.
                    foreach(var c in rows[i].Trace.AdditionalSignals?.Candidates??Array.Empty<AdditionalSignalCandidate>())
                        Line(w,ids[i],Label(c.Label),c.Support,c.Oppose,c.SupportRules,c.OpposeRules,c.StructuredSupport,c.Categories);
                }
                using(var w=Csv("additional-rule-stages.csv",["DocumentId","RuleRef","CategoryRef","DetectorKind","SuppliedPages","EligiblePages","NonemptyEligiblePages","PatternMatches","MatchesOverMaximumSpan","MaximumDistinctValuesOnPage","WindowStartsEvaluated","MaximumDistinctValuesInWindow","InsufficientDistinctWindows","FieldAnchorMatches","FieldCodeMatches","FieldWindowsWithoutCode","ContextChecks","RequiredContextRejected","ExcludedContextRejected","AcceptedWindows","MatchedProcesses"]))
                for(int i=0;i<rows.Count;i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // One line per evaluated rule per document; rule and category references are
                    // hashed unless already a 64-digit lowercase hex value.
                    foreach(var h in rows[i].Trace.AdditionalSignals?.RuleDiagnostics??Array.Empty<AdditionalSignalRuleDiagnostic>())
                        Line(w,ids[i],HashReference(h.RuleRef),HashReference(h.CategoryRef),Detector(h.DetectorKind),
                            h.SuppliedPages,h.EligiblePages,h.NonemptyEligiblePages,h.PatternMatches,
                            h.MatchesOverMaximumSpan,h.MaximumDistinctValuesOnPage,h.WindowStartsEvaluated,
                            h.MaximumDistinctValuesInWindow,h.InsufficientDistinctWindows,h.FieldAnchorMatches,h.FieldCodeMatches,
                            h.FieldWindowsWithoutCode,h.ContextChecks,h.RequiredContextRejected,h.ExcludedContextRejected,
                            h.AcceptedWindows,h.MatchedProcesses);
                }
                using(var w=Csv("additional-rule-summary.csv",["RuleRef","CategoryRef","DetectorKind","DocumentsEvaluated","DocumentsWithoutPages","DocumentsExcludedByPageRestriction","DocumentsWithOnlyEmptyEligiblePages","DocumentsWithoutPatternOrAnchor","DocumentsWithMatchesOverMaximumSpan","DocumentsWithInsufficientDistinctWindows","DocumentsWithFieldAnchors","DocumentsWithFieldCodes","DocumentsWithFieldWindowsWithoutCode","DocumentsWithRequiredContextRejection","DocumentsWithExcludedContextRejection","DocumentsMatched","PatternMatches","FieldAnchorMatches","FieldCodeMatches","ContextChecks","RequiredContextRejected","ExcludedContextRejected","AcceptedWindows"]))
                foreach(var g in rows.SelectMany(r=>r.Trace.AdditionalSignals?.RuleDiagnostics??Array.Empty<AdditionalSignalRuleDiagnostic>()).GroupBy(s=>(s.RuleRef,s.CategoryRef,s.DetectorKind)).OrderBy(g=>g.Key.RuleRef,StringComparer.Ordinal))
                {
                    ct.ThrowIfCancellationRequested();
                    // Stage counts are successive: no pages, pages but none eligible, eligible but
                    // all empty, then non-empty without a first match, which for "fieldLookup"
                    // means an anchor and otherwise a pattern.
                    Line(w,HashReference(g.Key.RuleRef),HashReference(g.Key.CategoryRef),Detector(g.Key.DetectorKind),g.Count(),g.Count(s=>s.SuppliedPages==0),
                        g.Count(s=>s.SuppliedPages>0&&s.EligiblePages==0),g.Count(s=>s.EligiblePages>0&&s.NonemptyEligiblePages==0),
                        g.Count(s=>s.NonemptyEligiblePages>0&&(s.DetectorKind=="fieldLookup"?s.FieldAnchorMatches:s.PatternMatches)==0),
                        g.Count(s=>s.MatchesOverMaximumSpan>0),g.Count(s=>s.InsufficientDistinctWindows>0),g.Count(s=>s.FieldAnchorMatches>0),g.Count(s=>s.FieldCodeMatches>0),g.Count(s=>s.FieldWindowsWithoutCode>0),g.Count(s=>s.RequiredContextRejected>0),g.Count(s=>s.ExcludedContextRejected>0),g.Count(s=>s.MatchedProcesses>0),
                        g.Sum(s=>(long)s.PatternMatches),g.Sum(s=>(long)s.FieldAnchorMatches),g.Sum(s=>(long)s.FieldCodeMatches),g.Sum(s=>(long)s.ContextChecks),g.Sum(s=>(long)s.RequiredContextRejected),g.Sum(s=>(long)s.ExcludedContextRejected),g.Sum(s=>(long)s.AcceptedWindows));
                }
                using(var w=Csv("candidates.csv",["DocumentId","ProcessKey","SvmRank","SvmScore","CatalogRank","CatalogRawScore","CatalogStage","PositiveSignals","UniqueSignals","ContentSignals","RequiredGroupsSatisfied","HybridRank","HybridScore"]))
                {
                    for(int i=0;i<rows.Count;i++)
                    {
                        // SVM ranks come from Ranked, which orders by descending score and breaks
                        // ties by original position.
                        ct.ThrowIfCancellationRequested();var d=rows[i].Trace;var svm=Ranked(d.SvmLabels,d.SvmScores);
                        var hyb=Ranked(d.Hybrid?.Labels??Array.Empty<string>(),d.Hybrid?.Scores??Array.Empty<double>());
                        // Catalog diagnostics are looked up by exact label; the union of SVM,
                        // catalog and hybrid labels gives one line per label seen by any
                        // component.
                        var cat=(d.Catalog?.Processes??Array.Empty<CatalogProcessDiagnostic>()).ToDictionary(p=>p.Label,StringComparer.Ordinal);
                        foreach(var labelKey in d.SvmLabels.Union(cat.Keys).Union(hyb.Keys).Order(StringComparer.Ordinal))
                        {
                            svm.TryGetValue(labelKey,out var s);hyb.TryGetValue(labelKey,out var h);cat.TryGetValue(labelKey,out var k);
                            // A label missing from a component leaves that component's columns
                            // blank, because the null values print as empty fields.
                            Line(w,ids[i],Label(labelKey),s?.Rank,s?.Score,k?.Rank,k?.Raw,Stage(k?.Stage),k?.Positive,k?.Unique,k?.Content,k?.Required,h?.Rank,h?.Score);
                        }
                    }
                }
                using(var w=Csv("catalog-signals.csv",["DocumentId","ProcessKey","SignalRef","Channel","Negative","Contribution"]))
                {
                    for(int i=0;i<rows.Count;i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        // One line per catalog signal per process; signal references are hashed
                        // and unknown channels become "other".
                        foreach(var process in rows[i].Trace.Catalog?.Processes??Array.Empty<CatalogProcessDiagnostic>())
                        foreach(var signal in process.Signals)
                            Line(w,ids[i],Label(process.Label),HashReference(signal.SignalRef),Channel(signal.Channel),signal.Negative,signal.Contribution);
                    }
                }
                using(var w=Csv("per-label.csv",["Method","ProcessKey","Expected","Predicted","Correct","Precision","Recall","F1","TrainingDocuments","TrainingFamilies"]))
                foreach(var m in methods)
                foreach(var label in labelled.Select(r=>r.Expected).Concat(labelled.Select(r=>Guess(r,m))).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal))
                {
                    ct.ThrowIfCancellationRequested();
                    // Precision is ok/pred, recall ok/exp and F1 2·ok/(exp+pred); for example exp
                    // 4, pred 5, ok 3 gives 0.6, 0.75 and about 0.667.
                    int exp=labelled.Count(r=>Same(r.Expected,label)),pred=labelled.Count(r=>Same(Guess(r,m),label)),ok=labelled.Count(r=>Same(r.Expected,label)&&Same(Guess(r,m),label));
                    var s=support.FirstOrDefault(s=>Same(s.Label,label));
                    // Training counts are printed only with a hybrid artifact; a label with no
                    // support entry gets 0 there, while without a hybrid the columns stay blank.
                    Line(w,m,Label(label),exp,pred,ok,Ratio(ok,pred),Ratio(ok,exp),Ratio(2*ok,exp+pred),
                        hasHybrid?s?.Documents??0:null,hasHybrid?s?.Families??0:null);
                }
                using(var w=Csv("confusion.csv",["Method","ExpectedProcessKey","SuggestedProcessKey","Count"]))
                foreach(var m in methods)
                foreach(var g in labelled.GroupBy(r=>(r.Expected,Guess(r,m))))
                {
                    Line(w,m,Label(g.Key.Expected),Label(g.Key.Item2),g.Count());
                }
                // The README is written without a byte-order mark, like the CSV entries.
                using(var w=new StreamWriter(zip.CreateEntry("README.txt").Open(),new UTF8Encoding(false)))
                w.Write("SelectionListModel diagnostics, schema 1\n\nShare this ZIP, not the model root or iteration folders.\n"
                    +"additional-signals.csv contains hashed rule/category references and canonical process keys, never matched strings or identifier values. additional-candidates.csv contains numeric support/counterevidence. Observe mode does not affect ranking; rerank mode is part of the trained hybrid combination. SVM only remains unchanged.\n"
                    +"additional-rule-stages.csv (schema 1) records numeric counters for every evaluated document/rule, including zero-hit rules. additional-rule-summary.csv aggregates them per rule. No text, patterns, codes, offsets, context strings or raw rule/category names are exported.\n"
                    +"Counters describe existing short-circuit evaluation, not exhaustive occurrence counts. Required context is checked before excluded context; an exclusion is not checked if required context fails. Phrase windows stop once all targets match. Rejections and matches may coexist for a document/rule. Document-count columns overlap; do not add them as mutually exclusive outcomes.\n"
                    +"EligiblePages applies rule page restrictions to the already extracted pages; pages excluded by locator extraction are not available. Empty means whitespace-only. PatternMatches includes oversize matches. MaximumDistinctValuesOnPage includes all raw phrase matches; MaximumDistinctValuesInWindow only evaluated spans (stops at the required minimum). FieldCodeMatches counts qualified codes after an anchor within the configured span, not bare codes elsewhere.\n"
                    +"ContextChecks = RequiredContextRejected + ExcludedContextRejected + AcceptedWindows. AcceptedWindows can include repeated evidence; MatchedProcesses counts unique supported/opposed processes. run.json records additionalRulesConfigured and documentsWithAdditionalRuleDiagnostics; missing telemetry is not zero matches. Models without additional signals yield headers only. Rule references = lowercase SHA256(UTF8(rule ID)); resolve against the frozen configuration whose hash is in run.json.\n"
                    +"Selected predictions include the candidate types script filter. SVM/hybrid/catalog component rankings remain unfiltered for comparison. candidate-filter.csv records allowed catalog/model ProcessKeys only; arbitrary script output and script source are not exported. An empty script result allows all types.\n"
                    +"Contains process labels, work-process keys/source record IDs and numeric recognition results: pseudonymised, not anonymous. No work-process names, document text, filenames, paths, n-grams, vocabulary or model weights.\n"
                    +"work-processes.csv and work-process-summary.json describe the optional second stage. Ambiguous/unresolved results count as incorrect; accuracy within correct main processes and full-combination accuracy are separate. Main-process acceptance does not certify a work process.\n"
                    +"Document IDs use HMAC-SHA256 with a random local per-user key and the canonical full input path. The key and paths are not exported. Same user/key/path gives the same ID across models and runs. Moving/renaming files or losing the local key changes IDs.\n"
                    +"run.json records the original captured test, including exclusions and incomplete runs. Changing Designer settings after a test does not relabel its export.\n"
                    +"SVM, hybrid and catalog component scores use the exact same model snapshot and extracted pages. Scores are not probabilities. Catalog-only rankings have no acceptance policy.\n"
                    +"model.json contains artifact hashes and training counts/family counts from the frozen hybrid model. Pure SVM models do not store those counts: unavailable is not zero.\n"
                    +"SignalRef = lowercase SHA256(UTF8(ProcessKey + LF + catalog SignalId)). Resolve it against the public matching catalog with the exact matching-catalog.json hash in model.json. Literal signals, groups and document matches are not exported.\n"
                    +"CatalogStage identifies retrieval/filter/score failures; blank numeric values mean unavailable. RequiredGroupsSatisfied is the matcher's existing rule diagnostic, not proof of correct classification.\n"
                    +"Safe ProcessKeys are exported as identifiers; other values become label:<sha256>. Custom model version names and unrecognised reason/stage strings are not exported literally.\n"
                    +"Catalog changes require review against public selection lists and local validation; these diagnostics cannot supply unseen document wording. Reusing this test set to tune a catalog makes it regression data; use fresh independent data for final statistical release.\n");

                // Each JSON entry's stream is disposed before the next entry is created, which
                // ZipArchive's create mode requires because it allows only one open entry at a
                // time.
                void Entry(string name,object value){using var entry=zip.CreateEntry(name,CompressionLevel.Optimal).Open();
                    JsonSerializer.Serialize(entry,value,ModelJson.Options);}
                // Writes the header line immediately; the caller disposes the returned writer,
                // which must happen before the next entry is created.
                StreamWriter Csv(string name,string[] headers){var w=new StreamWriter(zip.CreateEntry(name,CompressionLevel.Optimal).Open(),new UTF8Encoding(false));Line(w,headers.Cast<object?>().ToArray());return w;}
            }
            // The archive is only complete once the ZipArchive is disposed, so the move happens
            // after the using block and replaces any existing destination.
            ct.ThrowIfCancellationRequested();File.Move(temporary,destination,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    /// <summary>
    /// HMAC-SHA256 of the UTF-8 value, returned as lowercase hex.
    /// </summary>
    static string Hmac(byte[] key,string value)=>Convert.ToHexString(HMACSHA256.HashData(key,Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    static string Document(byte[] key,Row row)=>Hmac(key,"document-v1\n"+NormaliseBatchFolder(row.LocalPath));
    /// <summary>
    /// Maps each label to its 1-based rank and score; for scores [0.2, 0.7, 0.7] the order is index
    /// 1, 2, 0, giving ranks 1, 2 and 3, with the tie broken by position.
    /// </summary>
    static Dictionary<string,RankedScore> Ranked(string[] labels,double[] scores)=>Enumerable.Range(0,scores.Length).OrderByDescending(i=>scores[i]).ThenBy(i=>i)
        .Select((index,rank)=>(labels[index],new RankedScore(rank+1,scores[index]))).ToDictionary(p=>p.Item1,p=>p.Item2,StringComparer.Ordinal);
    /// <summary>
    /// Returns the top list a method would propose; unknown methods and fusion rows without BERT
    /// output yield an empty list.
    /// </summary>
    static string[] Top(Row row,string method)=>method switch
    {
        "selected"=>row.Top,"svm"=>row.SvmTop,"hybrid"=>row.HybridTop,"catalog"=>row.CatalogTop,
        "base"=>(row.Fusion?.Original.TopThree)??row.Top,
        "bert"=>row.Fusion is{Evidence.BertAvailable:true}?(row.Fusion.Evidence.BertUnknown?["__SELECTIONLIST_UNMATCHED__"]:[..row.Fusion.Evidence.Labels.Zip(row.Fusion.Evidence.BertScores,(label,score)=>(label,score)).OrderByDescending(p=>p.score).ThenBy(p=>p.label,StringComparer.Ordinal).Take(3).Select(p=>p.label)]):[],_=>[]
    };
    /// <summary>
    /// The selected method with status "Unmatched" always guesses the sentinel, even when
    /// suggestions exist; other methods fall back to the sentinel only on an empty top list.
    /// </summary>
    static string Guess(Row row,string method)=>method=="selected"&&row.Status=="Unmatched"
        ? "__SELECTIONLIST_UNMATCHED__" : Top(row,method).FirstOrDefault() ?? "__SELECTIONLIST_UNMATCHED__";
    static bool Same(string? a,string? b)=>StringComparer.OrdinalIgnoreCase.Equals(a,b);
    static bool Correct(Row row,string method)=>Same(row.Expected,Guess(row,method));
    /// <summary>
    /// When the expected label is the sentinel, top-three correctness needs the guess itself to be
    /// the sentinel, since the sentinel is not normally in a top list.
    /// </summary>
    static bool TopCorrect(Row row,string method)=>Same(row.Expected,"__SELECTIONLIST_UNMATCHED__")
        ? Same(Guess(row,method),"__SELECTIONLIST_UNMATCHED__") : Top(row,method).Contains(row.Expected,StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Zero denominators give 0, which is why JSON rates that should be null check the denominator
    /// before calling this.
    /// </summary>
    static double Ratio(int n,int d)=>d==0?0:n/(double)d;
    /// <summary>
    /// Accuracy and top-three accuracy over the given rows, plus macro F1 averaged over every label
    /// that is expected or guessed; every such label has a non-zero denominator.
    /// </summary>
    static object Metrics(Row[] rows,string method)
    {
        var labels=rows.Select(r=>r.Expected).Concat(rows.Select(r=>Guess(r,method))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new{documents=rows.Length,correct=rows.Count(r=>Correct(r,method)),accuracy=Ratio(rows.Count(r=>Correct(r,method)),rows.Length),
            topThreeAccuracy=Ratio(rows.Count(r=>TopCorrect(r,method)),rows.Length),macroF1=labels.Length==0?0:labels.Average(label=>
            Ratio(2*rows.Count(r=>Same(r.Expected,label)&&Same(Guess(r,method),label)),
                rows.Count(r=>Same(r.Expected,label))+rows.Count(r=>Same(Guess(r,method),label))))};
    }
    /// <summary>
    /// Keeps labels that start with a letter, digit or underscore and have at most 200 characters
    /// of letters, digits, "_", ".", ":" and "-"; anything else becomes "label:" plus a hash, and
    /// null or empty becomes "".
    /// </summary>
    static string Label(string? label)=>string.IsNullOrEmpty(label)?"":Regex.IsMatch(label,@"\A[A-Za-z0-9_][A-Za-z0-9_.:-]{0,199}\z",RegexOptions.CultureInvariant)?label:"label:"+ModelJson.Hash(label);
    /// <summary>
    /// Only versions matching the fixed pattern are written as they are; anything else becomes
    /// "version:" plus a hash.
    /// </summary>
    static string SafeVersion(string version)=>Regex.IsMatch(version,@"\A[0-9]{8}T[0-9]{9}-[0-9a-f]{8}\z",RegexOptions.CultureInvariant)?version:"version:"+ModelJson.Hash(version);
    /// <summary>
    /// A value that is already 64 lowercase hex digits passes through; anything else, with null
    /// treated as an empty string, is hashed.
    /// </summary>
    static string HashReference(string? value)=>Regex.IsMatch(value??"",@"\A[0-9a-f]{64}\z",RegexOptions.CultureInvariant)?value!:ModelJson.Hash(value??"");
    /// <summary>
    /// Only three known statuses are exported literally; any other becomes "Other".
    /// </summary>
    static string Status(string value)=>value is "AutoMatch" or "Review" or "Unmatched" ? value : "Other";
    static string Detector(string value)=>value is "phrases" or "regex" or "fieldLookup" ? value : "other";
    /// <summary>
    /// Reasons outside this fixed list are written as "OTHER", so free text in a reason never
    /// reaches results.csv.
    /// </summary>
    static string Reason(string value)=>value is "REVIEW_ONLY" or "ACCEPTANCE_METHOD_MISMATCH" or "BELOW_ACCEPTANCE_THRESHOLD" or
        "TEXT_PROFILE_MISMATCH" or "CERTIFIED_MATCH" or "NOT_CALIBRATED" or "NO_USABLE_FEATURES" or
        "INDEPENDENT_TEST_REQUIRED" or "NO_ACCEPTANCE_THRESHOLD" or "REUSED_TEST_REGRESSION_ONLY" or
        "NO_MATCHING_CANDIDATE_TYPES" or "INSUFFICIENT_STATISTICAL_EVIDENCE" or "CANDIDATE_TYPE_FILTER_REVIEW_ONLY" or "SCRIPT_RESULT" or
        "CERTIFIED_FUSION_MATCH" or "FUSION_NOT_CERTIFIED" or
        "FUSION_MISSING_INPUT_REVIEW_ONLY" or "BERT_UNKNOWN_REVIEW_ONLY" ? value : "OTHER";
    /// <summary>
    /// Unknown catalog stages become an empty field rather than "other".
    /// </summary>
    static string Stage(string? value)=>value is "Ranked" or "NoRetrievalSignal" or "ActiveActorFilter" or "NoPositiveScore" or "CandidateTypeFilter" or "DocumentApplicabilityFilter" or "PreselectionFilter" ? value : "";
    static string Channel(string value)=>value is "page1" or "page2" or "page3" or "remaining" ? value : "other";
    /// <summary>
    /// Writes one CSV line with every field quoted and embedded quotes doubled; doubles use
    /// round-trip invariant format and become blank when not finite.
    /// </summary>
    static void Line(TextWriter writer,params object?[] fields)=>writer.WriteLine(string.Join(",",fields.Select(field=>
    {
        string text=field switch
        {
            null=>"",
            double value=>double.IsFinite(value)?value.ToString("R",CultureInfo.InvariantCulture):"",
            bool value=>value?"true":"false",
            IFormattable value=>value.ToString(null,CultureInfo.InvariantCulture),
            _=>field.ToString()!
        };
        // Strings starting with "=", "+", "-", "@", tab, CR or LF get a leading apostrophe so
        // spreadsheets do not read them as formulas; numbers are not prefixed, so a double -5
        // stays "-5" while the string "-5" becomes "'-5".
        if(field is string && text.Length>0 && "=+-@\t\r\n".Contains(text[0])) text="'"+text;
        return"\""+text.Replace("\"","\"\"")+"\"";
    })));
    /// <summary>
    /// Turns forward slashes into backslashes, trims trailing backslashes and upper-cases
    /// invariantly, so IDs ignore case and separator style.
    /// </summary>
    internal static string NormaliseBatchFolder(string value)=>
        value.Replace('/','\\').TrimEnd('\\').ToUpperInvariant();
    /// <summary>
    /// A work process is correct only when resolved and its single candidate equals the expected
    /// key case-insensitively.
    /// </summary>
    static bool IsCorrect(Row r)=>r.WorkProcess.Status=="Resolved" &&
        Same(r.ExpectedWorkProcessKey,r.WorkProcess.Candidates.Single().Key);
    /// <summary>
    /// Init-only properties are filled by Add; the three component top lists are computed once from
    /// Trace when the row is created.
    /// </summary>
    private sealed record Row(string LocalPath,string Expected,bool Labelled,string Accepted,string[] Top,double? Score,double? Margin,string Status,string Reason,ModelPredictionDiagnostic Trace)
    {
        /// <summary>
        /// Top three SVM labels by rank, using the same tie-breaking as Ranked.
        /// </summary>
        public string[] SvmTop{get;}=[..SelectionListModelDiagnostics.Ranked(Trace.SvmLabels,Trace.SvmScores).OrderBy(p=>p.Value.Rank).Take(3).Select(p=>p.Key)];
        public string[] HybridTop{get;}=Trace.Hybrid?.TopThree??[];
        /// <summary>
        /// Catalog top list is the first three evidence candidates in their stored order, or empty
        /// without catalog diagnostics.
        /// </summary>
        public string[] CatalogTop{get;}=Trace.Catalog is{}k?[..k.Evidence.Candidates.Take(3).Select(c=>c.Label)]:[];
        public bool CandidateFilter{get;init;}
        public int CandidateValues{get;init;}
        public int CandidateModelMatches{get;init;}
        public string[] AllowedProcessKeys{get;init;}=[];
        public SelectionListFusionEvidence? Fusion{get;init;}
        public string? ExpectedWorkProcessKey{get;init;}
        public WorkProcessRecognition? WorkProcess{get;init;}
        public WorkProcessComparison? WorkComparison{get;init;}
        public string[] ProposedWorkKeys{get;init;}=[];
        public string[] ProposedWorkStatuses{get;init;}=[];
        public SelectionListScriptAudit? Script{get;init;}
        public SelectionListCrossmatchEvidence? Crossmatch{get;init;}
    }
    /// <summary>
    /// One-based rank and raw score for one label, as produced by Ranked.
    /// </summary>
    private sealed record RankedScore(int Rank,double Score);
}
