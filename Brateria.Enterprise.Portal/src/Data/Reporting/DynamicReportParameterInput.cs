using System;
using System.Linq;
using System.Globalization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.Portal.Data.Reporting;

/// <summary>
/// Stores mutable Razor component input for a report parameter.
/// </summary>
public sealed class DynamicReportParameterInput
{
    /// <summary>
    /// Initializes a new instance of this class.
    /// </summary>
    /// <param name="definition">The report parameter definition.</param>
    public DynamicReportParameterInput(DynamicReportParameterDefinition definition)
    {
        Definition = definition;
        // Definition must be assigned first, because SetValue switches on Type, which reads it.
        InitializeValue(definition);
    }

    /// <summary>
    /// Gets the report parameter definition.
    /// </summary>
    public DynamicReportParameterDefinition Definition { get; }

    /// <summary>
    /// Gets or sets the textual value (a CSV list if multi-value).
    /// </summary>
    public string? TextValue { get; set; }

    /// <summary>
    /// Gets or sets the integer value.
    /// </summary>
    public int? IntegerValue { get; set; }

    /// <summary>
    /// Gets or sets the float value.
    /// </summary>
    public double? FloatValue { get; set; }

    /// <summary>
    /// Gets or sets the date-time value.
    /// </summary>
    public DateTime? DateTimeValue { get; set; }

    /// <summary>
    /// Gets or sets the boolean value.
    /// </summary>
    public bool BooleanValue { get; set; }

    /// <summary>
    /// Gets the parameter name.
    /// </summary>
    public string Name => Definition.Name;

    /// <summary>
    /// Gets the parameter label.
    /// </summary>
    public string Label => Definition.Label;

    /// <summary>
    /// Gets the parameter type.
    /// </summary>
    public DynamicReportParameterType Type => Definition.Type;

    /// <summary>
    /// Gets a value indicating whether the parameter allows multiple values.
    /// </summary>
    public bool MultiValue => Definition.MultiValue;

    /// <summary>
    /// Determines whether this parameter is required but has no value.
    /// </summary>
    /// <returns>True when the value is missing.</returns>
    public bool IsMissingRequired()
    {
        if (!Definition.Required)
        {
            return false;
        }

        // Multi-value parameters of every type are entered as one comma-separated text, so only
        // TextValue decides whether a required one is missing.
        if (MultiValue)
        {
            return string.IsNullOrWhiteSpace(TextValue);
        }

        // A Boolean always holds a value, so a required Boolean is never reported missing.
        // Unlisted types are not reported missing either.
        return Type switch
        {
            DynamicReportParameterType.String => string.IsNullOrWhiteSpace(TextValue),
            DynamicReportParameterType.Integer => !IntegerValue.HasValue,
            DynamicReportParameterType.Float => !FloatValue.HasValue,
            DynamicReportParameterType.DateTime => !DateTimeValue.HasValue,
            _ => false
        };
    }

    /// <summary>
    /// Converts the current input to a report parameter value.
    /// </summary>
    /// <returns>The typed parameter value.</returns>
    public object? ToReportValue()
    {
        if (MultiValue)
        {
            return ToMultiValue();
        }

        // For String and other text types, empty text becomes null only when the definition allows
        // null. Otherwise the empty or null text is passed on unchanged.
        return Type switch
        {
            DynamicReportParameterType.Integer => IntegerValue,
            DynamicReportParameterType.Float => FloatValue,
            DynamicReportParameterType.DateTime => DateTimeValue,
            DynamicReportParameterType.Boolean => BooleanValue,
            _ => (string.IsNullOrEmpty(TextValue) && Definition.AllowNull) ? null : TextValue
        };
    }

    private void InitializeValue(DynamicReportParameterDefinition definition)
    {
        // A default value takes precedence over the period defaults below. If it does not parse
        // for the type, the field stays empty and nothing else is applied.
        if (definition.DefaultValue is not null)
        {
            SetValue(definition.DefaultValue);
            return;
        }

        // PeriodYear and PeriodMonth integer parameters without a default start at the local
        // clock's current year and month.
        if (definition.Type == DynamicReportParameterType.Integer && string.Equals(definition.Name, "PeriodYear", StringComparison.OrdinalIgnoreCase))
        {
            IntegerValue = DateTime.Now.Year;
            return;
        }

        if (definition.Type == DynamicReportParameterType.Integer && string.Equals(definition.Name, "PeriodMonth", StringComparison.OrdinalIgnoreCase))
        {
            IntegerValue = DateTime.Now.Month;
        }
    }

    private void SetValue(object value)
    {
        // Defaults are turned into text with the invariant culture, so 1.5 becomes "1.5", not
        // "1,5", before being parsed back.
        var textValue = Convert.ToString(value, CultureInfo.InvariantCulture);

        // Multi-value parameters are read only from the comma-separated text, so the default is kept
        // there. Dates use the current culture, which is the culture that reads them back.
        if (MultiValue)
        {
            TextValue = value is DateTime ? Convert.ToString(value, CultureInfo.CurrentCulture) : textValue;
            return;
        }

        switch (Type)
        {
            case DynamicReportParameterType.Integer:
                if (int.TryParse(textValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integerValue))
                {
                    IntegerValue = integerValue;

                }
                break;

            case DynamicReportParameterType.Float:
                if (double.TryParse(textValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatValue))
                {
                    FloatValue = floatValue;
                }
                break;

            case DynamicReportParameterType.DateTime:
                // DateTime defaults are kept as they are. Any other value is parsed with the
                // current culture, unlike the numbers above.
                if (value is DateTime dateTimeInitialValue)
                {
                    DateTimeValue = dateTimeInitialValue;
                }
                else if (DateTime.TryParse(textValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dateTimeParsedValue))
                {
                    DateTimeValue = dateTimeParsedValue;
                }
                break;

            case DynamicReportParameterType.Boolean:
                // bool.TryParse accepts only "true" or "false", case-insensitively. Text such as
                // "1" leaves the value false.
                if (bool.TryParse(textValue, out var booleanValue))
                {
                    BooleanValue = booleanValue;
                }
                break;

            default:
                TextValue = textValue;
                break;
        }
    }

    /// <summary>
    /// Splits the comma-separated text into a typed array. Entries are trimmed and blanks dropped,
    /// so " 1, ,2" gives [1, 2] for Integer. An entry that does not parse throws instead of being
    /// skipped.
    /// </summary>
    private object ToMultiValue()
    {
        // Empty text yields an empty string array, even for numeric types.
        if (string.IsNullOrWhiteSpace(TextValue))
        {
            return Array.Empty<string>();
        }

        var values = TextValue
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToArray();

        return Type switch
        {
            DynamicReportParameterType.Integer => values.Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToArray(),
            DynamicReportParameterType.Float => values.Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray(),
            DynamicReportParameterType.Boolean => values.Select(bool.Parse).ToArray(),
            DynamicReportParameterType.DateTime => values.Select(value => DateTime.Parse(value, CultureInfo.CurrentCulture)).ToArray(),
            _ => values
        };
    }
}
