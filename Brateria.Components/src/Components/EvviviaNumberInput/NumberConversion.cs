using System.Globalization;

namespace Brateria.Components.Components.EvviviaNumberInput;

/// <summary>
/// Conversion between an <c>&lt;input type="number"&gt;</c>'s text and the numeric types
/// <see cref="EvviviaNumberInput{TValue}"/> binds. Static so the rules are unit-testable without a
/// component, a JS runtime or a renderer.
/// </summary>
/// <remarks>
/// Parsing is <strong>culture-invariant</strong>, deliberately not the ambient culture. The input's
/// value is formatted by the browser with a <c>.</c> decimal point whatever the page's language, so
/// reading it back through the thread's culture would misread or reject any value containing one.
/// </remarks>
internal static class NumberConversion
{
    /// <summary>
    /// Float allows surrounding whitespace, a leading sign, a decimal point and an exponent, but no
    /// thousands separator. So "1e3" parses and "1,000" does not.
    /// </summary>
    private const NumberStyles Style = NumberStyles.Float;

    private const string DecimalFormat = "0.############################";

    private static readonly HashSet<Type> SupportedTypes =
    [
        typeof(int), typeof(long), typeof(short),
        typeof(float), typeof(double), typeof(decimal),
    ];

    /// <summary>The type a <c>Nullable</c> wraps, or <typeparamref name="TValue"/> itself.</summary>
    public static Type Underlying<TValue>()
        => Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);

    /// <summary>Whether this component can bind <typeparamref name="TValue"/>. Enforced at initialisation.</summary>
    public static bool IsSupported<TValue>()
        => SupportedTypes.Contains(Underlying<TValue>());

    /// <summary>Whether <typeparamref name="TValue"/> is one of the integral types.</summary>
    public static bool IsIntegral<TValue>()
    {
        var type = Underlying<TValue>();

        return type == typeof(int) || type == typeof(long) || type == typeof(short);
    }

    /// <summary>
    /// Parses the input's text into a <typeparamref name="TValue"/>. <see langword="false"/> when
    /// <paramref name="text"/> is not a number of that type — including when it is a number the type
    /// cannot represent, such as <c>"3.5"</c> in a bound <c>int</c>.
    /// Empty is the caller's to handle: it means <em>clear</em>, and clears only a nullable.
    /// </summary>
    public static bool TryParse<TValue>(string? text, out TValue? value)
    {
        // Assigned first, so every false return leaves value at its default.
        value = default;

        // Whitespace-only text is treated like empty and refused here.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var type = Underlying<TValue>();

        if (type == typeof(double) || type == typeof(float))
        {
            // Non-finite values are refused: the input cannot show them.
            if (!double.TryParse(text, Style, CultureInfo.InvariantCulture, out var d)
                || double.IsNaN(d) || double.IsInfinity(d))
            {
                return false;
            }

            // The double is always parsed first and the range then judged against the `float`:
            // parsing a `float` directly would turn a value beyond its range into infinity.
            if (type == typeof(double))
            {
                value = (TValue)(object)d;

                return true;
            }

            // For example, "1e39" is a finite double but lies beyond float.MaxValue, so it is
            // refused rather than cast to infinity.
            if (d is < float.MinValue or > float.MaxValue)
            {
                return false;
            }

            value = (TValue)(object)(float)d;

            return true;
        }

        // Integral types bind a `decimal` and then narrow it — so `TryParse<int>("2.7")` is refused
        // rather than silently becoming `2`, which a form would have quietly saved.
        if (!decimal.TryParse(text, Style, CultureInfo.InvariantCulture, out var d_))
        {
            return false;
        }

        if (type == typeof(decimal))
        {
            value = (TValue)(object)d_;

            return true;
        }

        // Any fractional part refuses the text for an integral type. "2.0" passes because decimal
        // equality ignores trailing zeros.
        if (decimal.Truncate(d_) != d_)
        {
            return false;
        }

        if (type == typeof(int))
        {
            // Checked before the cast, because the cast throws OverflowException for a decimal
            // outside the int range.
            if (d_ < int.MinValue || d_ > int.MaxValue)
            {
                return false;
            }

            value = (TValue)(object)(int)d_;

            return true;
        }

        if (type == typeof(long))
        {
            if (d_ < long.MinValue || d_ > long.MaxValue)
            {
                return false;
            }

            value = (TValue)(object)(long)d_;

            return true;
        }

        // Only short remains among the supported types at this point.
        if (d_ < short.MinValue || d_ > short.MaxValue)
        {
            return false;
        }

        value = (TValue)(object)(short)d_;

        return true;
    }

    /// <summary>
    /// The input's text for <paramref name="value"/>, in the invariant culture; empty for null. A
    /// decimal is written without trailing zeros or exponent.
    /// </summary>
    public static string Format<TValue>(TValue value) => value switch
    {
        null => string.Empty,
        decimal m => m.ToString(DecimalFormat, CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// <paramref name="value"/> as a double for range checks; null for null or a type this component
    /// does not bind.
    /// </summary>
    public static double? ToComparable<TValue>(TValue value) => value switch
    {
        int i => i,
        long l => l,
        short s => s,
        float f => f,
        double d => d,
        decimal m => (double)m,
        _ => null
    };
}
