/*
 * Recognizes which work process under a given main process some page text describes, using regex
 * rules from a configuration that is grouped per parent process key. Recognize splits each page
 * into passages, normalizes them and matches them against the parent's compiled rules. Within each
 * process and rule family it keeps one hit, sums the kept weights per candidate and ranks the
 * candidates. It then derives a status, a reason and evidence from the score, the margin and
 * strong hits. Identity hashes a catalog independently of its order.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using Brateria.Enterprise.SelectionListModel.CatalogMatching;
namespace Brateria.Enterprise.SelectionListModel; public sealed partial class RankedWorkProcessMatcher {public const string FileName="work-process-rules.json";public const string Algorithm="work-process-ranked-passages-v1";
 /// <summary>
 /// StrictJson rejects unknown JSON members. Recognize indexes parentRules directly once parents
 /// contains a key, so both dictionaries must hold the same keys.
 /// </summary>
 static readonly JsonSerializerOptions StrictJson=new(ModelJson.Options){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow}; readonly WorkProcessRules configuration; readonly Dictionary<string,SelectionListSubprocess[]> parents=new(); readonly Dictionary<string,CompiledRule[]> parentRules=new();
 /// <summary>
 /// Passages break after sentence punctuation, at blank lines or at form feeds. The 250 ms timeouts
 /// raise RegexMatchTimeoutException, which Recognize turns into RULE_TIMEOUT.
 /// </summary>
 static readonly Regex Boundaries=new(@"(?<=[.!?;])\s+|\r?\n[\t ]*\r?\n|\f",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(250)),Spaces=new(@"\s+",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking,TimeSpan.FromMilliseconds(250));
 public string ConfigurationHash { get; }
 /// <summary>
 /// The lines are sorted ordinally before hashing, so reordering processes or subprocesses in the
 /// catalog does not change the identity.
 /// </summary>
 public static string Identity(byte[] catalogBytes) {SelectionListCatalog c=JsonSerializer.Deserialize<SelectionListCatalog>(catalogBytes,ModelJson.Options)??throw new InvalidDataException("INVALID_WORK_PROCESS_CATALOG");return ModelJson.Hash(string.Join("\n",c.Processes.SelectMany(p=>p.Subprocesses.Select(s=>p.ProcessKey+"\t"+s.SubprocessKey+"\t"+s.SourceRecordId)).Order(StringComparer.Ordinal)));}
 static Regex Compile(string pattern)=>new(pattern,RegexOptions.CultureInvariant|RegexOptions.IgnoreCase|RegexOptions.NonBacktracking,TimeSpan.FromMilliseconds(250));
 /// <summary>
 /// Applies NFKC, collapses whitespace runs, trims and lowercases, so "  Weld\tPipe " becomes "weld
 /// pipe".
 /// </summary>
 static string Normalize(string text)=>Spaces.Replace(text.Normalize(NormalizationForm.FormKC)," ").Trim().ToLowerInvariant();
 public string Version=>configuration.Version; public int RuleCount=>configuration.Rules.Count;
 /// <summary>
 /// Page numbers below 1 are rejected. A missing or unknown parent gives InsufficientEvidence
 /// rather than an error.
 /// </summary>
 public WorkProcessRecognition Recognize(string? parentKey,IReadOnlyDictionary<int,string?> pages) {if(pages.Keys.Any(p=>p<1))throw new InvalidDataException("INVALID_PHYSICAL_PAGE_NUMBER");if(parentKey is null||!parents.TryGetValue(parentKey,out SelectionListSubprocess[]? candidatesForParent))return Result("InsufficientEvidence","NO_MAIN_PROCESS");if(candidatesForParent.Length==0||parentRules[parentKey].Length==0)return Result("NotConfigured","NO_WORK_PROCESS_RULES");
  // A passage matching an exclusion records every allowed process of that rule as excluded and
  // adds no hit. Keys outside the parent's subprocesses are ignored.
  HashSet<string> allowed=candidatesForParent.Select(c=>c.SubprocessKey).ToHashSet(StringComparer.Ordinal);List<Hit> hits=[];List<WorkProcessRuleEvidence> excluded=[];try{foreach(KeyValuePair<int,string?> page in pages.OrderBy(p=>p.Key))foreach(string raw in Boundaries.Split(page.Value??"")){string passage=Normalize(raw);if(passage.Length==0)continue;foreach(CompiledRule rule in parentRules[parentKey])if(rule.Pattern.IsMatch(passage)){bool ex=rule.Exclusions.Any(r=>r.IsMatch(passage));foreach(string process in rule.Rule.WorkProcessKeys.Where(allowed.Contains)) if(ex) excluded.Add(new(rule.Ref,process,rule.FamilyRef,page.Key,0,"PASSAGE_EXCLUDED")); else hits.Add(new(rule,process,page.Key));}}}catch(RegexMatchTimeoutException){return Result("InsufficientEvidence","RULE_TIMEOUT");}
  // For each process and family, one hit is kept: the largest absolute weight first, then the
  // lower weight, then the earliest page, then rule Id. With weights 2 and -3 in one family, -3 is
  // kept.
  var counted=hits.GroupBy(h=>(h.Key,h.Rule.Rule.Family)).Select(g=>g.OrderByDescending(h=>Math.Abs(h.Rule.Weight)).ThenBy(h=>h.Rule.Weight).ThenBy(h=>h.Page).ThenBy(h=>h.Rule.Rule.Id,StringComparer.Ordinal).First()).ToArray();
  // StrongEvidence means some counted hit has weight exactly 3.
  RankedWorkProcessCandidate[] ranked=candidatesForParent.Where(c=>hits.Any(h=>h.Key==c.SubprocessKey)).Select(c=>{var scored=counted.Where(h=>h.Key==c.SubprocessKey).ToArray();return new RankedWorkProcessCandidate(c.SubprocessKey,c.SourceRecordId??"",c.Name,scored.Sum(h=>h.Rule.Weight),scored.Any(h=>h.Rule.Weight==3));}).OrderByDescending(c=>c.Score).ThenBy(c=>c.Key,StringComparer.Ordinal).ToArray();
  // counted.Contains relies on record equality to label each hit COUNTED or FAMILY_DEDUPLICATED.
  // Non-counted hits carry weight 0.
  WorkProcessRuleEvidence[] evidence=excluded.Distinct().Concat(hits.DistinctBy(h=>(h.Rule.Ref,h.Key,h.Page)).Select(h=>new WorkProcessRuleEvidence(h.Rule.Ref,h.Key,h.Rule.FamilyRef,h.Page,counted.Contains(h)?h.Rule.Weight:0,counted.Contains(h)?"COUNTED":"FAMILY_DEDUPLICATED"))).OrderBy(e=>e.WorkProcessKey,StringComparer.Ordinal).ThenBy(e=>e.Page).ThenBy(e=>e.RuleRef,StringComparer.Ordinal).ToArray();
  // A negative runner-up counts as 0: scores 5 and -1 give a margin of 5. More than one strong
  // candidate is always Ambiguous. Resolved returns one suggestion, and the other outcomes return
  // up to three.
  if(ranked.Length==0)return Result("InsufficientEvidence","NO_EVIDENCE") with{Evidence=evidence};RankedWorkProcessCandidate first=ranked[0];double margin=first.Score-Math.Max(0,ranked.ElementAtOrDefault(1)?.Score??0);bool actions=ranked.Count(c=>c.StrongEvidence)>1,inconclusive=ranked.Any(c=>c.StrongEvidence)&&first.Score>=configuration.MinimumScore&&margin<configuration.MinimumMargin;string status=actions|inconclusive?"Ambiguous":!first.StrongEvidence||first.Score<configuration.MinimumScore?"InsufficientEvidence":"Resolved";string reason=actions?"CONFLICTING_ACTIONS":inconclusive?"INSUFFICIENT_MARGIN":!first.StrongEvidence?"NO_STRONG_EVIDENCE":first.Score<configuration.MinimumScore?"BELOW_MINIMUM_SCORE":"STRONG_DISTINCT_ACTION";return new(status,(status=="Resolved"?ranked.Take(1):ranked.Take(3)).Select(c=>new WorkProcessSuggestion(c.Key,c.SourceRecordId,c.Name)).ToArray()){Method="RankedCatalog",Reason=reason,Score=first.Score,Margin=margin,RankedCandidates=ranked.Take(3).ToArray(),Evidence=evidence};}
 /// <summary>
 /// Shared shape for early exits, which return no suggestions.
 /// </summary>
 static WorkProcessRecognition Result(string status,string reason)=>new(status,[]){Method="RankedCatalog",Reason=reason}; sealed record CompiledRule(WorkProcessRule Rule,Regex Pattern,Regex[] Exclusions,string Ref,string FamilyRef,double Weight); sealed record Hit(CompiledRule Rule,string Key,int Page);
}
