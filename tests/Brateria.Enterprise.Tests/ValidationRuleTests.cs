/*
 * Tests for a regex format rule, a fixed-list rule and a date formatter. The rule helpers build a
 * field whose alternatives hold the given values and run a rule on it. The tests then check three
 * things: each alternative's validity flag and error text, any values the list rule rewrites, and
 * the overall IsValidAll and IsValidAny results.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Xunit;
using Pattern = Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.Pattern;

namespace Brateria.Enterprise.Tests;

public class ValidationRuleTests
{
    /// <summary>
    /// Each value becomes one alternative, in the given order. With no values the field has no
    /// alternatives, and that is the empty field the empty-field test uses.
    /// </summary>
    private static ExtractionResult Field(params string[] values) =>
        new() { Alternatives = values.Select(v => (IAlternative)new Alternative { Value = v }).ToList() };

    /// <summary>
    /// Runs the rule with null as the first and last arguments, index 0 and an uncancelled token.
    /// The result it returns sums up all of the field's alternatives.
    /// </summary>
    private static IValidationRuleResult Run(ValidationRuleBase rule, ExtractionResult field) =>
        rule.Execute(null, field, 0, new Progress<ProgressMessage>(), CancellationToken.None, SrcApplications.ValidationActivity, null);

    /// <summary>
    /// The whole value, after hyphens and (by default) spaces are dropped, must be four digits and
    /// then two capital letters. For example, "1234-AB" becomes "1234AB" and matches.
    /// </summary>
    private static ValidationRuleRegex PostcodeRule(bool ignoreSpaces = true) => new()
    {
        ErrDescription = "No postcode",
        Patterns = { new Pattern { Enabled = true, SearchPattern = @"\d{4}[A-Z]{2}", IgnoreSpaces = ignoreSpaces, IgnoreChars = "-" } },
    };

    /// <summary>
    /// A fixed list holding "Utrecht", plus "Den Haag" with "DH" as its stored value, as the
    /// unrestricted test shows.
    /// </summary>
    private static ValidationRuleList CityRule(bool restricted = true) => new()
    {
        IsRestricted = restricted,
        ListTypeObject = new ValidationRuleListTypeFixed { ValuesList = { new("Utrecht"), new("Den Haag", "DH") } },
    };

    [Fact]
    public void AFormatRuleAndAListRuleMarkEachValueValidOrInvalid()
    {
        var postcode = Field("1234 AB", "12AB");
        var city = Field("utrecht", "Parijs");

        var postcodeResult = Run(PostcodeRule(), postcode);
        var cityResult = Run(CityRule(), city);

        // "1234 AB" passes once its space is ignored, but "12AB" fails. So not every value is
        // valid, though at least one is.
        Assert.Equal((false, true), (postcodeResult.IsValidAll, postcodeResult.IsValidAny));
        Assert.Equal(new bool?[] { true, false }, postcode.Alternatives.Select(a => a.IsValidationRuleValid));
        Assert.Equal("No postcode", postcode.Alternatives[1].ErrDescription);
        Assert.Equal(new bool?[] { true, false }, city.Alternatives.Select(a => a.IsValidationRuleValid));
        // The match ignores case and writes back the list's spelling, so "utrecht" becomes
        // "Utrecht".
        Assert.Equal("Utrecht", city.Alternatives[0].Value);
        Assert.Equal("Value cannot be found in the list", cityResult.ErrDescription);
    }

    /// <summary>
    /// Rows 3 to 5 show that extra text, a trailing newline (which is not an ignored character) and
    /// an empty value all fail. Row 2 fails because its space is kept.
    /// </summary>
    [Theory]
    [InlineData("1234-AB", true, true)]
    [InlineData("1234 AB", false, false)]
    [InlineData("postcode 1234AB", true, false)]
    [InlineData("1234AB\n", true, false)]
    [InlineData("", true, false)]
    public void AFormatRuleMatchesTheWholeValueAfterDroppingTheIgnoredCharacters(string value, bool ignoreSpaces, bool valid)
    {
        Assert.Equal(valid, Run(PostcodeRule(ignoreSpaces), Field(value)).IsValidAll);
    }

    [Fact]
    public void AnEmptyFieldPassesAFormatRuleOnlyWhenEmptyIsAllowed()
    {
        var rule = PostcodeRule();
        rule.AllowEmptyField = true;

        // Field() has no alternatives at all, and it passes only because AllowEmptyField is set.
        Assert.True(Run(rule, Field()).IsValidAll);
    }

    [Fact]
    public void AListRuleStoresTheValueOfAShownEntryAndPassesUnknownValuesOnlyWhenNotRestricted()
    {
        var field = Field("den haag", "Parijs");

        var result = Run(CityRule(restricted: false), field);

        // Since the list is unrestricted, "Parijs" passes unchanged even though it is not in the
        // list.
        Assert.True(result.IsValidAll);
        Assert.Equal(new[] { "DH", "Parijs" }, field.Alternatives.Select(a => a.Value));
        Assert.Equal("Den Haag", field.Alternatives[0].DisplayValue);
    }

    [Fact]
    public void ADateFormatterTestedOnAValueAsTheDesignerDoesWritesTheDateInItsOutputFormatOrReportsItsFailure()
    {
        var formatter = new FieldFormatterDate { Name = "Date", OutputFormat = "yyyy-MM-dd" };
        string Test(string value) => formatter.Execute(new WorkflowDocument(), new ExtractionResult { Value = value }, 0, new Progress<ProgressMessage>(), CancellationToken.None, SrcApplications.Other);

        // An empty result from Validate means the formatter is configured without problems.
        Assert.Empty(formatter.Validate());
        Assert.Equal("2024-12-31", Test("31-12-2024"));
        // A value that cannot be parsed comes back as a failure message rather than an exception.
        Assert.StartsWith("Formatter 'Date' failed: ", Test("geen datum"));
    }
}
