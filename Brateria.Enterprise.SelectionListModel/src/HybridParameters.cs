/*
 * Carries model parameters as settable properties whose defaults are non-null: strings start
 * empty, arrays empty and dictionaries new, so a deserialized instance missing those fields has no
 * null collections.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.SelectionListModel;

public sealed class HybridParameters
{
  public int Schema{get;set;}public string ModelId{get;set;}="";public string Algorithm{get;set;}="";public string CatalogAlgorithm{get;set;}="";public string CatalogSha256{get;set;}="";public double Intercept{get;set;}public string[] Classes{get;set;}=Array.Empty<string>();public string[] Features{get;set;}=Array.Empty<string>();
  public double[] Mean{get;set;}=Array.Empty<double>();public double[] Scale{get;set;}=Array.Empty<double>();public double[] Coef{get;set;}=Array.Empty<double>();
  public Dictionary<string,int> Counts{get;set;}=new();public Dictionary<string,int> Families{get;set;}=new();public JsonElement? TrainingGrouping{get;set;}
  /// <summary>
  /// These two strings default to null rather than empty, so an absent value stays distinguishable
  /// from an empty one.
  /// </summary>
  public string? AdditionalSignalsSha256{get;set;}public string? AdditionalSignalsMode{get;set;}
}
