/*
 * Holds the result for one extraction field as a list of alternatives and derives the combined
 * value, display text, error text and validation flags from that list. Reading Value joins the
 * alternative values with "|", while setting it shrinks the list to one alternative, reusing the
 * first one when there is one. Most validation flags read only the first alternative, and their
 * setters write to every alternative. When IsValidationFieldIgnored is set, it overrides several
 * of those getters, and each change to it marks a refresh as required.
 */
using Newtonsoft.Json;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable
namespace Brateria.Enterprise.Activities.Extraction.Settings
{
  [Serializable]
  public class ExtractionResult : IExtractionResult
  {
    public static string PreventExtractionString = "<PREVENTEXTRACTION>";
    private bool _isValidationFieldIgnored;

    public ExtractionResult()
    {
      this.Alternatives = new List<IAlternative>();
    }

    public bool IsExtractionError
    {
      // ExtractionField must be set before this is read. A required field whose joined Value is
      // empty or whitespace counts as an error.
      get => this.ExtractionField.IsRequired && string.IsNullOrWhiteSpace(this.Value);
    }

    public bool IsConfidenceValid(int conf)
    {
      // Returns true when there are no alternatives or every alternative has at least conf
      // confidence. For example, confidences 80 and 95 with conf 90 give false.
      return !this.Alternatives.Any<IAlternative>() || !this.Alternatives.Any<IAlternative>(p => p.Confidence < conf);
    }

    public List<IAlternative> Alternatives { get; set; }

    public IExtractionField ExtractionField { get; set; }

    [JsonIgnore]
    public string Value
    {
      get
      {
        // Null values join as empty text, and only the outer whitespace is trimmed. For example,
        // "A" and "B " give "A|B", but " A" and "B" keep no inner spaces to trim.
        return string.Join("|", this.Alternatives.Select<IAlternative, string>(p => p.Value)).Trim();
      }
      set
      {
        // Reusing the first alternative keeps its other properties. Any further alternatives are
        // dropped, so afterwards the list always holds exactly one entry.
        IAlternative alternative = this.Alternatives.FirstOrDefault<IAlternative>();
        this.Alternatives.Clear();
        if (alternative != null)
          alternative.Value = value;
        else
          alternative = new Alternative()
          {
            Value = value
          };
        this.Alternatives.Add(alternative);
      }
    }

    public string DisplayValue
    {
      get
      {
        string str = string.Join("|", this.Alternatives.Select<IAlternative, string>(p => p.DisplayValue))?.Trim();
        // Falls back to Value when the display values are blank or are only separators. For
        // example, two empty display values join to "|", which falls back.
        if (string.IsNullOrWhiteSpace(str) || string.IsNullOrWhiteSpace(str.Replace("|", "")))
          return this.Value;
        return str;
      }
    }

    [JsonIgnore]
    public bool IsValidationValid
    {
      get
      {
        // An alternative fails when its IsValidationValid is false, or when it is true but
        // IsValidationRuleValid is explicitly false. A null rule result counts as passing, and an
        // empty list is valid.
        return this.IsValidationFieldIgnored || !this.Alternatives.Any<IAlternative>(p =>
        {
          if (p.IsValidationValid)
          {
            bool? validationRuleValid = p.IsValidationRuleValid;
            bool flag = false;
            // This is true only when the nullable holds exactly false.
            return validationRuleValid.GetValueOrDefault() == flag & validationRuleValid.HasValue;
          }
          return true;
        });
      }
    }

    [JsonIgnore]
    public bool IsValidationModified
    {
      get
      {
        // The getter reads only the first alternative while the setter writes all of them, so the
        // alternatives can disagree until this is set.
        return !this.IsValidationFieldIgnored && this.Alternatives.Any<IAlternative>() && this.Alternatives.First<IAlternative>().IsValidationModified;
      }
      set => this.Alternatives.ForEach(p => p.IsValidationModified = value);
    }

    [JsonIgnore]
    public bool IsValidationForced
    {
      get
      {
        return this.Alternatives.Any<IAlternative>() && this.Alternatives.First<IAlternative>().IsValidationForced;
      }
      set => this.Alternatives.ForEach(p => p.IsValidationForced = value);
    }

    [JsonIgnore]
    public bool IsValidationAlwaysValid
    {
      get
      {
        return this.Alternatives.Any<IAlternative>() && this.Alternatives.First<IAlternative>().IsValidationAlwaysValid;
      }
      set
      {
        this.Alternatives.ForEach(p => p.IsValidationAlwaysValid = value);
      }
    }

    public bool IsValidationConfirmUntrained { get; set; }

    public bool IsValidationAssignable { get; set; }

    [JsonIgnore]
    public bool IsValidationConfirmed
    {
      get
      {
        // An ignored field, or one with no alternatives, reports as confirmed.
        return this.IsValidationFieldIgnored || this.Alternatives.Count == 0 || this.Alternatives.First<IAlternative>().IsValidationConfirmed;
      }
      set
      {
        this.Alternatives.ForEach(p => p.IsValidationConfirmed = value);
      }
    }

    [JsonIgnore]
    public bool IsValidationConfirmedInitial
    {
      get
      {
        return this.IsValidationFieldIgnored || this.Alternatives.Count == 0 || this.Alternatives.First<IAlternative>().IsValidationConfirmedInitial;
      }
      set
      {
        this.Alternatives.ForEach(p => p.IsValidationConfirmedInitial = value);
      }
    }

    [JsonIgnore]
    public bool IsValidationFieldRequired
    {
      get
      {
        return this.Alternatives.Any<IAlternative>() && this.Alternatives.First<IAlternative>().IsValidationFieldRequired;
      }
      set
      {
        this.Alternatives.ForEach(p => p.IsValidationFieldRequired = value);
      }
    }

    public bool IsValidationFieldIgnored
    {
      get => this._isValidationFieldIgnored;
      set
      {
        // Only a real change raises IsValidationFieldRefreshRequired. Nothing in this class clears
        // it.
        if (this._isValidationFieldIgnored == value)
          return;
        this._isValidationFieldIgnored = value;
        this.IsValidationFieldRefreshRequired = true;
      }
    }

    public bool IsValidationFieldRefreshRequired { get; set; }

    public int ValidationTableIndex { get; set; }

    public string ErrDescription
    {
      get
      {
        // Null or empty descriptions still take a slot, so two empty ones give " | ".
        return string.Join(" | ", this.Alternatives.Select<IAlternative, string>(p => p.ErrDescription));
      }
    }

    public TrainingStates TrainingState { get; set; }

    public int ValidationMinConfidenceUpper { get; set; }

    public int ValidationMinConfidenceLower { get; set; }
  }
}
