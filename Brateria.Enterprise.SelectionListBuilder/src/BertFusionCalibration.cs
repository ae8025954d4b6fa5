/*
 * Fits, tests and promotes a weighting that blends the base SVM ranking with BERT evidence for one
 * model pair. Fit splits labelled rows by group into development and holdout halves. It picks a
 * BERT weight that beats the base ranking on development, confirms it on holdout, then
 * grid-searches score and margin thresholds that make no holdout errors. SaveCalibration and
 * SaveValidation record rows in usage ledgers and write candidate.json. Activate or
 * ActivateSuggestions copy the candidate to active.json and keep the prior active as
 * previous.json, which Rollback restores. Each of these persisting steps holds the .operation lock
 * under the root.
 */
using System.Text.Json.Serialization;
using Brateria.Enterprise.SelectionListModel;
namespace Brateria.Enterprise.SelectionListBuilder;
public static class BertFusionCalibration
{
 public static BertFusionPolicy Fit(BertFusionBinding pair,IReadOnlyList<FusionObservation> observations)
 {
  ValidateRows(pair,observations);
  // Groups are ordered by the hash of their key, so the split does not depend on input order; rows
  // with a blank GroupId each form their own group.
  var groups=observations.GroupBy(Group).OrderBy(g=>ModelJson.Hash(g.Key),StringComparer.Ordinal).ToArray();
  // Four groups give each half at least two.
  if(groups.Length<4)throw new InvalidDataException("Fusion calibration requires at least four independent groups, and preferably a representative larger set.");
  // Even-indexed groups go to development and odd ones to holdout, so no group spans both halves.
  var development=groups.Where((_,i)=>i%2==0).SelectMany(g=>g).ToArray();
  var holdout=groups.Where((_,i)=>i%2!=0).SelectMany(g=>g).ToArray();
  // Candidate weights are 0.0, 0.1 … 0.9 with the second argument fixed at 60; weight 0 is the
  // base ranking itself.
  var comparisons=Enumerable.Range(0,10).Select(i=>new BertFusionRecipe(i/10.0,60)).Select(r=>(Recipe:r,Comparison:Compare(development,r,pair.Labels))).ToArray();
  // Weight 0 always passes the filter, so First cannot fail. A non-zero weight must strictly add
  // correct rows, keep macro F1 within 1e-12 and have positive group-balanced gain. Ties go to
  // more correct rows, then higher F1, then the smaller weight: 0.3 beats 0.5 when both score
  // equally.
  var selected=comparisons.Where(c=>c.Recipe.BertWeight==0||(c.Comparison.CombinedCorrect>c.Comparison.BaseCorrect&&c.Comparison.CombinedMacroF1+1e-12>=c.Comparison.BaseMacroF1&&c.Comparison.GroupBalancedGain>1e-12)).OrderByDescending(c=>c.Comparison.CombinedCorrect).ThenByDescending(c=>c.Comparison.CombinedMacroF1).ThenBy(c=>c.Recipe.BertWeight).First();
  var holdoutComparison=Compare(holdout,selected.Recipe,pair.Labels);
  // Holdout confirmation is looser: an equal correct count and a zero gain within tolerance still
  // pass.
  var approved=selected.Recipe.BertWeight>0&&holdoutComparison.CombinedCorrect>=holdoutComparison.BaseCorrect&&holdoutComparison.CombinedMacroF1+1e-12>=holdoutComparison.BaseMacroF1&&holdoutComparison.GroupBalancedGain>=-1e-12;
  // A vetoed or zero weight falls back to the base recipe.
  var recipe=approved?selected.Recipe:new BertFusionRecipe(0,60);
  var bound=pair with{Recipe=recipe,DevelopmentDatasetId=DatasetId(development)};
  var policy=BertFusionPolicy.Suggestions(bound);
  policy.VersionId=Guid.NewGuid().ToString("N");
  policy.CalibrationDatasetId=DatasetId(holdout);
  policy.DevelopmentIds=development.Select(o=>o.Id).ToArray();
  policy.CalibrationIds=holdout.Select(o=>o.Id).ToArray();
  // These ids, groups and BERT hashes let Validate refuse test rows that overlap the fitting data.
  policy.UsedGroups=observations.Where(o=>!string.IsNullOrWhiteSpace(o.GroupId)).Select(o=>o.GroupId).Distinct().ToArray();
  policy.BertDocumentHashes=observations.Where(o=>!string.IsNullOrEmpty(o.BertTextHash)).Select(o=>o.BertTextHash).Distinct().ToArray();
  policy.DevelopmentEvidence=new(selected.Comparison,holdoutComparison,approved,approved?"DEVELOPMENT_NET_GAIN_CONFIRMED":selected.Recipe.BertWeight==0?"NO_DEVELOPMENT_NET_GAIN":"CONFIRMATION_VETO");
  var ranked=holdout.Select(o=>(o,r:BertFusion.Rank(o.Evidence,recipe))).ToArray();
  // Distinct sorted values; above 32, it keeps indexes i*(n-1)/31, so with n=100 it takes 0, 3, 6
  // … 99, always including the minimum and maximum.
  double[] Quantiles(IEnumerable<double>values){var sorted=values.Distinct().OrderBy(v=>v).ToArray();return sorted.Length<=32?sorted:Enumerable.Range(0,32).Select(i=>sorted[i*(sorted.Length-1)/31]).Distinct().ToArray();}
  // These defaults stay when no threshold pair covers a holdout row without error; coverage 0 then
  // selects the reason below.
  double selectedScore=2d;double selectedMargin=2d;int selectedCoverage=0;
  // Tries every score and margin pair and keeps the one admitting the most eligible holdout rows,
  // all correct. Strict > keeps the earliest pair on ties, which means the lowest score, then the
  // lowest margin.
  foreach(var score in Quantiles(ranked.Select(r=>Score(r.r))))foreach(var margin in Quantiles(ranked.Select(r=>Margin(r.r)))){var covered=ranked.Where(r=>Eligible(r.o,r.r,score,margin)).ToArray();if(covered.Length>selectedCoverage&&covered.All(r=>Correct(r.o,r.r))){selectedCoverage=covered.Length;selectedScore=score;selectedMargin=margin;}}
  policy.Acceptance.Calibrated=true;policy.Acceptance.CalibrationDatasetId=policy.CalibrationDatasetId;
  policy.Acceptance.MinimumScore=selectedScore;policy.Acceptance.MinimumMargin=selectedMargin;
  // Even with coverage, the policy still needs an independent test before Activate will accept it.
  policy.Acceptance.Reason=selectedCoverage==0?"NO_SAFE_CALIBRATION_COVERAGE":"FUSION_REQUIRES_INDEPENDENT_TEST";
  policy.Validate(bound);
  return policy;
 }
 public static FusionValidationReport Validate(BertFusionPolicy policy,IReadOnlyList<FusionObservation> observations)
 {
  policy.Validate(policy.Binding);ValidateRows(policy.Binding,observations);
  // Fit is what sets Calibrated and both thresholds, which are read with ! below.
  if(!policy.Acceptance.Calibrated)throw new InvalidOperationException("Calibrate this model pair first.");
  var used=policy.DevelopmentIds.Concat(policy.CalibrationIds).ToHashSet(StringComparer.Ordinal);
  // Test rows may not reuse any development or calibration id, any recorded BERT text hash or any
  // recorded non-blank group.
  if(observations.Any(o=>used.Contains(o.Id)||policy.BertDocumentHashes.Contains(o.BertTextHash)||(!string.IsNullOrWhiteSpace(o.GroupId)&&policy.UsedGroups.Contains(o.GroupId))))throw new InvalidDataException("Fusion validation overlaps development/calibration documents or groups.");
  var ranked=observations.Select(o=>(o,r:BertFusion.Rank(o.Evidence,policy.Binding.Recipe))).ToArray();
  // One row per group, the one with the ordinal-smallest Id, so correlated documents count once
  // toward the error bound.
  var grouped=ranked.GroupBy(r=>Group(r.o)).Select(g=>g.OrderBy(r=>r.o.Id,StringComparer.Ordinal).First()).ToArray();
  var accepted=grouped.Where(r=>Eligible(r.o,r.r,policy.Acceptance.MinimumScore!.Value,policy.Acceptance.MinimumMargin!.Value)).ToArray();
  var errors=accepted.Count(r=>!Correct(r.o,r.r));var bound=AcceptancePolicy.BinomialErrorUpperBound(errors,accepted.Length,policy.Acceptance.ConfidenceLevel);
  // With no accepted rows, the policy is never certified, whatever the bound.
  var certified=accepted.Length!=0&&bound<=policy.Acceptance.MaximumErrorRate;
  // The diagnostic counts use all rows, not one per group: SVM correct, BERT correct, fused
  // correct, fused fixes of SVM errors and fused breaks of SVM successes.
  return new(observations.Count,grouped.Length,accepted.Length,errors,bound,certified,ranked.Count(r=>SvmCorrect(r)),ranked.Count(r=>BertCorrect(r)),ranked.Count(r=>Correct(r.o,r.r)),ranked.Count(r=>!SvmCorrect(r)&&Correct(r.o,r.r)),ranked.Count(r=>SvmCorrect(r)&&!Correct(r.o,r.r)));
 }
 /// <summary>
 /// Reserve writes the ledgers before Fit runs, so the rows stay recorded as used even if Fit then
 /// throws; the new policy replaces any candidate.json.
 /// </summary>
 public static void SaveCalibration(string root,BertFusionBinding pair,IReadOnlyList<FusionObservation>rows){using var l=BuilderPaths.Lock(root,".operation");Reserve(root,rows,"calibration");var policy=Fit(pair,rows);var folder=BertFusionPolicy.Folder(root,pair.PairId);BuilderPaths.AtomicWrite(Path.Combine(folder,"candidate.json"),policy);}
 /// <summary>
 /// Rows are reserved under the test role, so rows used for calibration are refused here. The new
 /// VersionId names both the updated candidate and the report file.
 /// </summary>
 public static FusionValidationReport SaveValidation(string root,BertFusionBinding pair,IReadOnlyList<FusionObservation>rows){using var l=BuilderPaths.Lock(root,".operation");var folder=BertFusionPolicy.Folder(root,pair.PairId);var policy=ModelJson.Read<BertFusionPolicy>(Path.Combine(folder,"candidate.json"));policy.Validate(pair);Reserve(root,rows,"test");var report=Validate(policy,rows);policy.TestDatasetId=DatasetId(rows);policy.Acceptance.TestDatasetId=policy.TestDatasetId;policy.Acceptance.FreshTest=true;policy.Acceptance.Accepted=report.Accepted;policy.Acceptance.Errors=report.Errors;policy.Acceptance.ErrorUpperBound=report.ErrorUpperBound;policy.Acceptance.Certified=report.Certified;policy.Acceptance.Reason=report.Certified?"CERTIFIED_FUSION_MATCH":"FUSION_TEST_NOT_CERTIFIED";policy.VersionId=Guid.NewGuid().ToString("N");policy.Validate(pair);BuilderPaths.AtomicWrite(Path.Combine(folder,"candidate.json"),policy);BuilderPaths.AtomicWrite(Path.Combine(folder,"validation-"+policy.VersionId+".json"),report);return report;}
 /// <summary>
 /// Only a certified candidate activates with ProposalsOnly false; the current active file is kept
 /// as previous.json first.
 /// </summary>
 public static void Activate(string root,BertFusionBinding pair){using var l=BuilderPaths.Lock(root,".operation");var folder=BertFusionPolicy.Folder(root,pair.PairId);var active=Path.Combine(folder,"active.json");var candidate=ModelJson.Read<BertFusionPolicy>(Path.Combine(folder,"candidate.json"));candidate.Validate(pair);if(!candidate.Acceptance.Certified)throw new InvalidOperationException("Independent validation has not certified this combination.");candidate.ProposalsOnly=false;if(File.Exists(active))BuilderPaths.AtomicWrite(Path.Combine(folder,"previous.json"),ModelJson.Read<BertFusionPolicy>(active));BuilderPaths.AtomicWrite(active,candidate);}
 /// <summary>
 /// Suggestion mode needs calibration, a positive BERT weight and approved development evidence,
 /// but no certification.
 /// </summary>
 public static void ActivateSuggestions(string root,BertFusionBinding pair){using var l=BuilderPaths.Lock(root,".operation");var folder=BertFusionPolicy.Folder(root,pair.PairId);var active=Path.Combine(folder,"active.json");var candidate=ModelJson.Read<BertFusionPolicy>(Path.Combine(folder,"candidate.json"));candidate.Validate(pair);if(!candidate.Acceptance.Calibrated||candidate.Binding.Recipe.BertWeight<=0||candidate.DevelopmentEvidence?.Approved!=true)throw new InvalidOperationException("The independent development comparison did not confirm a net improvement. Keep the base model ranking.");candidate.ProposalsOnly=true;if(File.Exists(active))BuilderPaths.AtomicWrite(Path.Combine(folder,"previous.json"),ModelJson.Read<BertFusionPolicy>(active));BuilderPaths.AtomicWrite(active,candidate);}
 /// <summary>
 /// previous.json is left in place, so repeating Rollback writes the same policy again.
 /// </summary>
 public static void Rollback(string root,BertFusionBinding pair){using var l=BuilderPaths.Lock(root,".operation");var folder=BertFusionPolicy.Folder(root,pair.PairId);var previous=ModelJson.Read<BertFusionPolicy>(Path.Combine(folder,"previous.json"));previous.Validate(pair);BuilderPaths.AtomicWrite(Path.Combine(folder,"active.json"),previous);}
 /// <summary>
 /// Persisted sets of row ids, group ids and BERT text hashes already used for evaluation.
 /// </summary>
 sealed class Ledger{public HashSet<string> Fingerprints{get;set;}=new();public HashSet<string> Groups{get;set;}=new();public HashSet<string> BertHashes{get;set;}=new();}
 static void Reserve(string root,IReadOnlyList<FusionObservation>rows,string role)
 {
  if(rows.Count==0)throw new InvalidOperationException("Select labelled evaluation documents.");
  var path=Path.Combine(root,"models","fusion","used-documents.json");
  // The fusion ledger tracks ids, groups and BERT hashes; the shared test ledger below tracks only
  // ids and groups.
  var used=File.Exists(path)?ModelJson.Read<Ledger>(path):new();
  var testLedger=Path.Combine(root,"models","used-test-documents.json");
  var testUsed=File.Exists(testLedger)?ModelJson.Read<Ledger>(testLedger):new();
  var datasets=DatasetStore.ReadAll(root);
  // Stored datasets block a row only when they share its fingerprint or non-blank group under a
  // different role.
  if(rows.Any(row=>used.Fingerprints.Contains(row.Id)||used.BertHashes.Contains(row.BertTextHash)||testUsed.Fingerprints.Contains(row.Id)||(!string.IsNullOrWhiteSpace(row.GroupId)&&(used.Groups.Contains(row.GroupId)||testUsed.Groups.Contains(row.GroupId)))||datasets.Any(stored=>(stored.Fingerprint==row.Id||(!string.IsNullOrWhiteSpace(row.GroupId)&&stored.GroupId==row.GroupId))&&stored.Role!=role)))throw new InvalidDataException("Evaluation data overlaps training, previous evaluation, or another dataset role. Select a fresh, independent set.");
  // Blank groups and empty hashes are not recorded, so they never block later rows.
  used.Fingerprints.UnionWith(rows.Select(r=>r.Id));used.BertHashes.UnionWith(rows.Select(r=>r.BertTextHash).Where(s=>!string.IsNullOrEmpty(s)));used.Groups.UnionWith(rows.Select(r=>r.GroupId).Where(g=>!string.IsNullOrWhiteSpace(g)));
  BuilderPaths.AtomicWrite(path,used);
  testUsed.Fingerprints.UnionWith(rows.Select(r=>r.Id));
  testUsed.Groups.UnionWith(rows.Select(r=>r.GroupId).Where(g=>!string.IsNullOrWhiteSpace(g)));
  BuilderPaths.AtomicWrite(testLedger,testUsed);
 }
 /// <summary>
 /// Sorting by Id makes the hash independent of row order; any change to a row's id, hash, expected
 /// label or group changes it.
 /// </summary>
 public static string DatasetId(IEnumerable<FusionObservation>rows)=>ModelJson.Hash(string.Join("\n",rows.OrderBy(o=>o.Id,StringComparer.Ordinal).Select(o=>o.Id+"|"+o.BertTextHash+"|"+o.Expected+"|"+o.GroupId)));
 /// <summary>
 /// The prefixes stop a group id from colliding with a document id.
 /// </summary>
 static string Group(FusionObservation row)=>string.IsNullOrWhiteSpace(row.GroupId)?"document:"+row.Id:"group:"+row.GroupId;
 static double Score(BertFusionRanking r)=>r.Scores[r.Order[0]];
 /// <summary>
 /// Top score minus runner-up, so rankings need at least two labels.
 /// </summary>
 static double Margin(BertFusionRanking r)=>r.Scores[r.Order[0]]-r.Scores[r.Order[1]];
 /// <summary>
 /// Without SVM evidence the prediction is the unmatched sentinel, so such rows are correct only
 /// when they expect no match.
 /// </summary>
 static bool Correct(FusionObservation o,BertFusionRanking r)=>(o.Evidence.SvmAvailable?r.Labels[r.Order[0]]:"__SELECTIONLIST_UNMATCHED__")==o.Expected;
 static FusionDevelopmentComparison Compare(IReadOnlyList<FusionObservation>rows,BertFusionRecipe recipe,string[] labels)
 {
  var predictions=rows.Select(o=>(o,baseRanking:BertFusion.Rank(o.Evidence,new(0,60)),combinedRanking:BertFusion.Rank(o.Evidence,recipe))).ToArray();
  var baseCorrect=predictions.Count(p=>Correct(p.o,p.baseRanking));
  var combinedCorrect=predictions.Count(p=>Correct(p.o,p.combinedRanking));
  var groups=predictions.GroupBy(p=>Group(p.o)).ToArray();
  // Per-label F1 is 2tp/(2tp+fp+fn), so tp=3, fp=1, fn=2 gives 6/9 ≈ 0.667. A label with none of
  // these scores 0 and still lowers the average. The sentinel is not a label, so missed matches
  // count only as fn.
  double AverageMacroF1(bool combined)=>labels.Select(label=>{
   int tp=0,fp=0,fn=0;
   foreach(var p in predictions)
   {
    var r=combined?p.combinedRanking:p.baseRanking;
    var matched=p.o.Evidence.SvmAvailable?r.Labels[r.Order[0]]:"__SELECTIONLIST_UNMATCHED__";
    var expected=p.o.Expected==label;
    if(matched==label&&expected)tp++;else if(matched==label)fp++;else if(expected)fn++;
   }
   return 2*tp+fp+fn==0?0d:2.0*tp/(2*tp+fp+fn);
  }).Average();
  // The last value averages each group's mean change in correctness, so large groups do not
  // dominate. A four-row group with one fix gives 0.25 and a one-row group with one break gives
  // −1, so the gain is −0.375.
  return new(rows.Count,groups.Length,baseCorrect,combinedCorrect,predictions.Count(p=>!Correct(p.o,p.baseRanking)&&Correct(p.o,p.combinedRanking)),predictions.Count(p=>Correct(p.o,p.baseRanking)&&!Correct(p.o,p.combinedRanking)),AverageMacroF1(false),AverageMacroF1(true),groups.Average(g=>g.Average(p=>(Correct(p.o,p.combinedRanking)?1.0:0)-(Correct(p.o,p.baseRanking)?1.0:0))));
 }
 /// <summary>
 /// Both evidence sources must be present, BERT must not be unknown and the top two scores must not
 /// tie.
 /// </summary>
 static bool Eligible(FusionObservation o,BertFusionRanking r,double score,double margin)=>o.Evidence.SvmAvailable&&o.Evidence.BertAvailable&&!r.BertUnknown&&Margin(r)>0&&Score(r)>=score&&Margin(r)>=margin;
 /// <summary>
 /// Every row's active BERT labels must equal the pair's. Ids must be unique and non-blank, and
 /// expected labels must be pair labels or the sentinel. Evidence labels must match the pair's
 /// order, and non-empty BERT hashes must be unique.
 /// </summary>
 static void ValidateRows(BertFusionBinding pair,IReadOnlyList<FusionObservation>rows){pair.Validate();foreach(var o in rows){BertFusion.ValidateCoverage(o.Evidence.Labels,o.Evidence.BertActiveLabels);if(!pair.BertActiveLabels.ToHashSet(StringComparer.Ordinal).SetEquals(o.Evidence.BertActiveLabels))throw new InvalidDataException("Fusion development observations have inconsistent active-label coverage.");}if(rows.Count==0||rows.Select(o=>o.Id).Distinct().Count()!=rows.Count||rows.Any(o=>string.IsNullOrWhiteSpace(o.Id)||string.IsNullOrWhiteSpace(o.Expected)||(o.Expected!="__SELECTIONLIST_UNMATCHED__"&&!pair.Labels.Contains(o.Expected,StringComparer.Ordinal))||!o.Evidence.Labels.SequenceEqual(pair.Labels)))throw new InvalidDataException("Invalid or duplicate fusion evaluation observations.");var hashes=rows.Select(o=>o.BertTextHash).Where(s=>!string.IsNullOrEmpty(s)).ToArray();if(hashes.Distinct().Count()!=hashes.Length)throw new InvalidDataException("Duplicate BERT input in evaluation set.");}
 internal static bool SvmCorrect((FusionObservation o,BertFusionRanking r) item)=>(item.o.Evidence.SvmAvailable?item.r.SvmTop:"__SELECTIONLIST_UNMATCHED__")==item.o.Expected;
 /// <summary>
 /// BERT counts as predicting the sentinel when it is unavailable or reports unknown.
 /// </summary>
 internal static bool BertCorrect((FusionObservation o,BertFusionRanking r) item)=>(item.o.Evidence.BertAvailable&&!item.r.BertUnknown?item.r.BertTop:"__SELECTIONLIST_UNMATCHED__")==item.o.Expected;
}
