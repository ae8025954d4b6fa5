/*
 * Rewrites a validation profile's document fields so that date formatting and date rules depend
 * only on components stored in the profile, not on live references. Bind walks every document
 * field, swaps a date formatter for a PinnedDateFormatter copy, and replaces each date rule in
 * either rule slot with a PinnedDateRule over a pinned copy of its stored formatter. The pinned
 * formatter applies replacements from its stored dictionary file, then delegates to the base date
 * formatter. The pinned rule formats the value through it and checks the range with the original
 * rule's settings. A missing stored component raises InvalidOperationException.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using System.Globalization;

namespace Brateria.Enterprise.Activities.Validation.Settings;

/// <summary>Pins document-scoped date logic in the profile snapshot.</summary>
public static class SelectionListDocumentRules
{
    /// <summary>
    /// Mutates the profile in place; every date formatter and date rule must have its components
    /// already stored, otherwise this throws partway through and leaves earlier fields rebound.
    /// </summary>
    public static void Bind(ValidationSettings profile)
    {
        foreach (var field in profile.DocumentValFields)
        {
            if (field.StoredFieldFormatter is FieldFormatterDate date)
                field.StoredFieldFormatter = BindDate(date);
            // Both rule slots go through BindRule; any rule that is not a ValidationRuleDate comes
            // back as the same instance.
            field.StoredValidationRule = BindRule(field.StoredValidationRule);
            field.StoredValidationRule2 = BindRule(field.StoredValidationRule2);
        }
    }

    private static ValidationRuleBase BindRule(ValidationRuleBase rule)
    {
        if (rule is not ValidationRuleDate dateRule) return rule;
        // An empty FormatterId means a default formatter; otherwise exactly one stored
        // FieldFormatterDate must exist, since SingleOrDefault also throws when there are two or
        // more.
        var formatter = dateRule.FormatterId == Guid.Empty
            ? new FieldFormatterDate()
            : dateRule.StoredComponents.OfType<FieldFormatterDate>().SingleOrDefault()
              ?? throw new InvalidOperationException("De vastgelegde datumformatter ontbreekt.");
        // The rule's formatter is pinned too, so its dictionary also comes from stored components.
        var bound = BindDate(formatter);
        // Only the identity, messages and empty/suspicious flags are copied onto the wrapper; the
        // range settings are read from the original rule object.
        return new PinnedDateRule(dateRule, bound)
        {
            Id = dateRule.Id, Name = dateRule.Name, Description = dateRule.Description,
            ErrDescription = dateRule.ErrDescription, AllowEmptyField = dateRule.AllowEmptyField,
            MakeSuspiciousValid = dateRule.MakeSuspiciousValid
        };
    }

    private static FieldFormatterDate BindDate(FieldFormatterDate original)
    {
        // An empty DictionaryId means no dictionary, so FormatValue skips the substitution step
        // entirely.
        var dictionary = original.DictionaryId == Guid.Empty ? null :
            original.StoredComponents.OfType<Dictionary>().SingleOrDefault() ?? throw new InvalidOperationException("Het vastgelegde datumwoordenboek ontbreekt.");
        return new PinnedDateFormatter(dictionary)
        {
            Id = original.Id, Name = original.Name, ProjectId = original.ProjectId,
            DateFormatsList = original.DateFormatsList.ToList(),
            AmbiguousDateLogic = original.AmbiguousDateLogic, MinYear = original.MinYear,
            MaxYear = original.MaxYear, RoundUpYear = original.RoundUpYear,
            OutputFormat = original.OutputFormat
        };
    }

    /// <summary>The date formatter bound to the pinned dictionary.</summary>
    private sealed class PinnedDateFormatter : FieldFormatterDate
    {
        private readonly Dictionary? dictionary;
        public PinnedDateFormatter(Dictionary? dictionary) => this.dictionary = dictionary;

        public override string? FormatValue(string value, Action<string> logMsg, Action<string>? logInfo, CancellationToken ct, SrcApplications source)
        {
            // A value already in OutputFormat with its year in range is returned untouched; e.g.
            // with "dd-MM-yyyy" and years 1900 to 2100, "05-03-2021" skips dictionary lookups.
            if (DateTime.TryParseExact(value, OutputFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                && parsed.Year >= MinYear && parsed.Year <= MaxYear) return value;
            if (dictionary is { } sourceDictionary && !string.IsNullOrWhiteSpace(value))
            {
                // Both the value and each dictionary column are lower-cased, so matching ignores
                // case and the text handed to the base formatter is lower case.
                value = value.ToLower();
                // The dictionary file is re-read on every call, and lines are applied in order, so
                // a later entry also sees text produced by earlier replacements.
                foreach (var line in EncodingTextFileHelper.ReadAllLines(ProjectsCollection.ParseRelativePath(sourceDictionary.ConnectionString, sourceDictionary.ProjectId)))
                {
                    ct.ThrowIfCancellationRequested();
                    // Empty entries are removed before counting: "jan;01" gives two columns, while
                    // "jan;" or "a;b;c" leads to the exception below.
                    var columns = line.Split(';', StringSplitOptions.RemoveEmptyEntries);
                    if (columns.Length != 2) throw new InvalidOperationException("Ongeldige regel in het datumwoordenboek.");
                    value = value.Replace(columns[0].ToLower(), columns[1].ToLower());
                }
            }
            return base.FormatValue(value, logMsg, logInfo, ct, source);
        }
    }

    /// <summary>The original date-range check over the pinned formatter.</summary>
    private sealed class PinnedDateRule(ValidationRuleDate settings, FieldFormatterDate formatter) : ValidationRuleBase
    {
        /// <summary>
        /// Reporting the Date type lets callers treat the wrapper like the rule it replaces.
        /// </summary>
        public override ValidationRuleTypes ValidationRuleType => ValidationRuleTypes.Date;

        public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field,
            IAlternative alternative, IValidationRuleField subField, IDocumentProcess process,
            IProgress<ProgressMessage> progress, CancellationToken ct, SettingsProfile? validationSettings = null)
        {
            // A blank value passes only when AllowEmptyField is set.
            if (string.IsNullOrWhiteSpace(alternative.Value))
                return new ValidationRuleResult(AllowEmptyField, "Date cannot be empty");
            try
            {
                // The formatted text replaces the alternative's value before any range check, so
                // the alternative keeps the normalised form whether or not it passes.
                alternative.Value = formatter.FormatValue(alternative.Value, null!, null, ct, SrcApplications.Other)!;
                var date = DateTime.ParseExact(alternative.Value, formatter.OutputFormat, CultureInfo.InvariantCulture);
                var reference = settings.ReferenceDate;
                // Bounds are inclusive: with DaysBefore 5, a date exactly five days before the
                // reference passes and one six days before fails.
                if (settings.CheckDaysBefore && date < reference.AddDays(-settings.DaysBefore))
                    return new ValidationRuleResult(false, "Date is before the allowed period");
                if (settings.CheckDaysAfter && date > reference.AddDays(settings.DaysAfter))
                    return new ValidationRuleResult(false, "Date is after the allowed period");
                return new ValidationRuleResult(true);
            }
            catch (Exception)
            {
                // Every exception from formatting, dictionary reading or ParseExact ends up as
                // this single format failure.
                return new ValidationRuleResult(false, "Date is not in a valid format");
            }
        }
    }
}
