/*
 * Wraps a catalog-driven matcher. The constructor hashes the raw catalog bytes, deserializes and
 * validates them, and then builds a SelectionListMatcher and an ordinally sorted label list. Both
 * public match methods send page text through MatchCore, which gives pages 1 to 3 their own
 * channels and joins later pages into one "remaining" channel. Results become ranked candidates.
 * Diagnostics also hash each signal id with its process key and report any channel outside the
 * four known ones as "other".
 */
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.SelectionListModel;

public sealed class ModelCatalogMatcher
{
  public const string Algorithm="brateria-catalog-content-v1";readonly SelectionListMatcher matcher;
  public string[] Labels {get;}public string CatalogHash {get;}
  /// <summary>
  /// The public overload supplies a fresh ordinal regex dictionary. The internal overload lets a
  /// caller share one dictionary, which is passed to both validation and the matcher.
  /// </summary>
  public ModelCatalogMatcher(byte[] bytes):this(bytes,new(StringComparer.Ordinal))
  {}
  internal ModelCatalogMatcher(byte[] bytes,Dictionary<string,Regex> contextRegexes)
  {
    // A JSON literal null deserializes to null and is rejected here.
    CatalogHash=ModelJson.Hash(bytes);var catalog=JsonSerializer.Deserialize<SelectionListCatalog>(bytes,ModelJson.Options)??throw new InvalidDataException("INVALID_MATCHING_CATALOG");
    var errors=SelectionListCatalogLoader.Validate(catalog,contextRegexes);if(errors.Count>0)throw new InvalidDataException("Invalid matching catalog: "+string.Join("; ",errors));
    // Passing validation is not enough: at least one process must have a positive enrichment
    // signal, or construction fails.
    if(!catalog.Processes.Any(p=>p.Enrichment.PositiveSignals.Count>0))throw new InvalidDataException("The matching catalog must contain enriched positive matching signals.");
    // Ordinal sorting keeps label order independent of culture. Labels.Length is later passed to
    // the matcher in MatchCore.
    Labels=catalog.Processes.Select(p=>p.ProcessKey).Order(StringComparer.Ordinal).ToArray();matcher=new(catalog,null,contextRegexes);
  }
  public CatalogEvidence Match(IReadOnlyDictionary<int,string> pages)=>ToEvidence(MatchCore(pages));
  public CatalogMatchDiagnostic MatchWithDiagnostics(IReadOnlyDictionary<int,string> pages){
    var result=MatchCore(pages);
    // Signal ids are hashed together with their process key, joined by a newline. Any channel that
    // is not page1 to page3 or remaining is reported as "other".
    return new(ToEvidence(result),result.ProcessDiagnostics.Select(p=>new CatalogProcessDiagnostic(p.ProcessKey,p.Stage,p.Rank,p.RuleRawScore,p.RuleDistinctPositiveSignals,p.RuleUniquePositiveSignals,p.ContentPositiveSignals,p.RequiredSignalGroupsPresent,p.Evidence.Select(e=>new CatalogSignalDiagnostic(ModelJson.Hash(p.ProcessKey+"\n"+e.SignalId),e.Channel=="page1"||e.Channel=="page2"||e.Channel=="page3"||e.Channel=="remaining"?e.Channel:"other",e.Negative,e.Contribution)).ToArray())).ToArray());
  }
  SelectionListMatchResult MatchCore(IReadOnlyDictionary<int,string> pages)
  {
    // Page numbers are 1-based. A zero or negative key throws before any matching.
    if(pages.Keys.Any(p=>p<1))throw new InvalidDataException("INVALID_PHYSICAL_PAGE_NUMBER");
    var channels=pages.Where(p=>p.Key<=3).ToDictionary(p=>"page"+p.Key,p=>p.Value);
    // For example, pages {1, 2, 4, 5} give page1 and page2, plus remaining set to page 4 then page
    // 5 joined by CRLF. A remaining text that is only whitespace is left out.
    string rest=string.Join("\r\n",pages.Where(p=>p.Key>3).OrderBy(p=>p.Key).Select(p=>p.Value));if(!string.IsNullOrWhiteSpace(rest))channels["remaining"]=rest;
    // File name, path and metadata are fixed constants, so only channels and pages differ between
    // calls.
    return matcher.Match(new SelectionListDocument{FileName="document.pdf",OriginalPath="Inbound",Metadata="",Channels=channels,Pages=pages.ToDictionary(p=>p.Key,p=>p.Value)},Labels.Length,null,false);
  }
  /// <summary>
  /// Rank is the 1-based position in Candidates. The required flag is true only if every required
  /// group is among the matched groups, so a process with no required groups counts as true.
  /// </summary>
  static CatalogEvidence ToEvidence(SelectionListMatchResult result)=>new(result.Candidates.Select((c,i)=>new CatalogCandidate(c.Process.ProcessKey,i+1,c.RuleRawScore,c.RuleDistinctPositiveSignals,c.RuleUniquePositiveSignals,c.ContentPositiveSignals,c.Process.Enrichment.RequiredSignalGroups.All(c.MatchedGroups.Contains))).ToArray(),result.ScoreMargin);
  /// <summary>
  /// Joins page texts in page-number order with blank lines. Unlike MatchCore, it does not reject
  /// page numbers below 1.
  /// </summary>
  public static string Text(IReadOnlyDictionary<int,string> pages)=>string.Join("\n\n",pages.OrderBy(p=>p.Key).Select(p=>p.Value));
}
