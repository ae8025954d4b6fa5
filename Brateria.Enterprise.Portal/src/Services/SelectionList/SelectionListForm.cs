/*
 * Drives an interactive validation form for one workflow document, built from a stored validation
 * profile and the document's prepared extraction results. The constructor links each configured
 * field to its extraction result, pads table columns to equal row counts, loads the optional
 * script and runs a first validation. Edits, confirmations, row changes and button clicks all run
 * Validate afterwards. Validate recomputes each result's flags, runs formatters and then
 * validation rules, and keeps a field confirmed only while its values match the snapshot recorded
 * when it was confirmed or edited. Script failures are stored by key and joined into Error, which
 * blocks IsValid.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Scripting.Objects;
using System.Text.Json;
using ExtractionField = Brateria.Enterprise.Activities.Validation.Settings.ValidationField;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListForm
{
    /// <summary>
    /// A progress sink that discards every report, shared by all instances and passed to formatters
    /// and rules.
    /// </summary>
    private static readonly IProgress<ProgressMessage> Progress = new SilentProgress();

    /// <summary>
    /// One process context per form, shared by every rule execution and list generation, so state a
    /// rule leaves in it is visible to later rules.
    /// </summary>
    private readonly BaseDocumentProcess context = new();
    /// <summary>
    /// Maps a field name to the Signature of its values when it was confirmed or edited; Validate
    /// restores confirmation only while the current values still produce the same signature.
    /// </summary>
    private readonly Dictionary<string, string> confirmed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by field name or by "button:" plus the button name; a key is removed when the same
    /// event next succeeds, and all remaining messages are joined into Error.
    /// </summary>
    private readonly Dictionary<string, string> scriptErrors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-field formatter cache: the signature of the values after formatting, and one error text
    /// per row, null for rows that passed.
    /// </summary>
    private readonly Dictionary<string, (string State, string?[] Errors)> formatted = new(StringComparer.OrdinalIgnoreCase);
    private readonly ValidationScriptBase? script;
    private readonly CancellationToken cancellation;

    public WorkflowDocument Document { get; }
    public ValidationSettings Settings { get; }
    public IReadOnlyList<ValidationFormBaseItem> Items { get; }
    public string? Error { get; private set; }
    /// <summary>
    /// Example: a required visible field with rows "A" and "" fails, because EmptyTable needs at
    /// most one row and every row blank in every column of an empty-allowed table.
    /// </summary>
    public bool IsValid => Error is null && Settings.DocumentValFields.All(@field => !@field.IsVisible || @field.IsAlwaysValid || Result(@field.Name) is { IsValidationValid: true } result
        && (!@field.IsRequired || result.Alternatives.All(alternative => !string.IsNullOrWhiteSpace(alternative.Value)) || EmptyTable(@field.Name)));

    public SelectionListForm(WorkflowDocument document, SelectionListValidationSettings profile, string actor, CancellationToken ct = default)
    {
        Document = document;
        // Without a stored profile there is nothing to show, so construction stops here.
        Settings = profile.StoredValidationProfile ?? throw new InvalidDataException("Het vastgelegde formulier ontbreekt.");
        cancellation = ct;
        SelectionListDocumentRules.Bind(Settings);
        // Depth-first list in which each container comes before its children; later lookups by
        // control type search this list.
        Items = Flatten(Settings.DocumentTemplate.Tabs).ToList();
        foreach (var field in Settings.DocumentValFields)
        {
            // Invisible fields may keep a null result, but a visible field without one aborts
            // construction.
            field.ExtractionResult = Result(field.Name);
            if (field.IsVisible && field.ExtractionResult is null)
                throw new InvalidDataException($"Formulierveld '{field.Name}' ontbreekt in de voorbereide documentgegevens.");
        }
        // Padding tables before the script loads means every column of a table starts with the
        // same row count.
        foreach (var table in Items.OfType<ValidationFormTable>())
            Normalize(table);
        // The script is optional; every later script call goes through the null-conditional
        // operator.
        script = profile.Scripts?.Load(Settings, actor, ct);
        script?.Document_Loaded(new(Document));
        // Runs once at the end so flags and Error are set before any caller reads IsValid.
        Validate();
    }

    private static IEnumerable<ValidationFormBaseItem> Flatten(IEnumerable<ValidationFormBaseItem> items)
    {
        foreach (var item in items)
        {
            yield return item;
            if (item is ValidationFormContainer container)
            {
                foreach (var child in Flatten(container.Items))
                    yield return child;
            }
        }
    }

    /// <summary>
    /// SingleOrDefault throws if two fields have the same name ignoring case, so names are expected
    /// to be unique.
    /// </summary>
    public ExtractionField? Field(string name) =>
        Settings.DocumentValFields.SingleOrDefault(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IExtractionResult? Result(string name) => Document.ExtractionResults.Results.SingleOrDefault(
        field => field.ExtractionField.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Field flags decide first; if the field is also a table column, that table control must be
    /// visible and not read-only; fields outside any table depend on field flags alone.
    /// </summary>
    public bool Editable(string name)
    {
        var field = Field(name);
        if (field is null || !field.IsVisible || field.IsReadOnly || Result(name)?.IsValidationFieldIgnored == true)
            return false;
        var control = Items.OfType<ValidationFormTable>().SelectMany(table => table.Fields)
            .SingleOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return control is null || control.IsVisible && !control.IsReadOnly;
    }

    /// <summary>
    /// Returns an empty string when the result is missing or the row is past the end.
    /// </summary>
    public string Value(string name, int row = 0) => Result(name)?.Alternatives.ElementAtOrDefault(row)?.Value ?? "";

    public string? FieldError(string name)
    {
        var result = Result(name);
        // No error text is given for always-valid results, even if they are marked invalid.
        if (result is null || result.IsValidationValid || result.IsValidationAlwaysValid)
            return null;
        return !string.IsNullOrWhiteSpace(result.ErrDescription) ? result.ErrDescription : "Controleer en bevestig dit veld.";
    }

    public void SetValue(string name, string? value, int row = 0) => ApplyValue(name, value, row, false);

    /// <summary>
    /// Configured lookups write row 0 and skip the Editable check.
    /// </summary>
    internal void ApplyLookupValue(string name, string? value) => ApplyValue(name, value, 0, true);

    private void ApplyValue(string name, string? value, int row, bool configuredLookup)
    {
        // Since && binds tighter than ||, only the Editable check is skipped for lookups; the
        // field and its result must still exist.
        if (!configuredLookup && !Editable(name) || Field(name) is null || Result(name) is not { } result)
            throw new InvalidOperationException("Dit veld kan niet gewijzigd worden.");
        // At most 65,536 characters; a null value is stored as an empty string.
        if (value?.Length > 65_536)
            throw new ArgumentException("De veldwaarde is te lang.");
        if (row < 0 || row >= result.Alternatives.Count)
            throw new ArgumentOutOfRangeException(nameof(row));
        var alternative = result.Alternatives[row];
        alternative.Value = value ?? "";
        // The display text and line link from the old value are dropped.
        alternative.DisplayValue = null;
        alternative.Line = null;
        result.IsValidationModified = true;
        // Validating before the change hook gives the script up-to-date flags.
        Validate();
        try
        {
            var field = new SCExtractionResult();
            field.Initialize(result);
            // Table columns get the row-aware hook; other fields get the plain field hook.
            if (Items.OfType<ValidationFormTable>().Any(table => table.HasField(name)))
                script?.TableCell_AfterChanged(new(Document), field, row);
            else
                script?.Field_AfterChanged(new(Document), field);
            scriptErrors.Remove(name);
        }
        catch (Exception ex)
        {
            // The message is put into Error through Validate and then rethrown; the earlier
            // confirmation snapshot is kept and no longer matches if the value changed.
            scriptErrors[name] = ex.Message;
            Validate();
            throw;
        }
        // The snapshot is taken after the script ran, so script changes to this field count as
        // confirmed; an edit is therefore also a confirmation.
        confirmed[name] = Signature(result);
        Validate();
    }

    public void ConfirmField(string name)
    {
        if (!Editable(name))
            throw new InvalidOperationException("Dit veld kan niet bevestigd worden.");
        // Editable has already ensured the result exists.
        confirmed[name] = Signature(Result(name)!);
        Validate();
    }

    /// <summary>
    /// Three passes: reset flags and run formatters, run validation rules on fields without
    /// formatter errors, then reapply confirmations whose snapshot still matches.
    /// </summary>
    public void Validate()
    {
        // Cancellation is checked before the try block, so it propagates instead of becoming
        // Error.
        cancellation.ThrowIfCancellationRequested();
        // Error is rebuilt from stored script errors each time; an exception in the passes below
        // replaces it.
        Error = scriptErrors.Count == 0 ? null : string.Join("; ", scriptErrors.Values);
        try
        {
            var formatErrors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tracks multi-field rules already run in this call so a rule shared by several fields
            // runs once.
            var executed = new HashSet<IValidationRuleMulti>();
            foreach (var field in Settings.DocumentValFields)
            {
                if (Result(field.Name) is not { IsValidationFieldIgnored: false } result)
                    continue;
                // Each considered result has at least one row after this.
                if (result.Alternatives.Count == 0)
                    result.Alternatives.Add(new Alternative());
                result.IsValidationAlwaysValid = field.IsAlwaysValid || !field.IsVisible;
                result.IsValidationFieldRequired = field.IsRequired && !EmptyTable(field.Name);
                result.IsValidationConfirmUntrained = field.IsConfirmUntrained && !result.IsValidationAlwaysValid;
                // Set for every field here; the rule pass clears it where the field needs
                // confirmation.
                result.IsValidationConfirmed = true;
                foreach (var alternative in result.Alternatives)
                {
                    alternative.IsValidationRuleValid = null;
                    alternative.ErrDescription = null;
                }
                // Allowed-empty tables skip both formatting and rules.
                if (EmptyTable(field.Name))
                    continue;
                if (field.Formatter is not null)
                {
                    var current = Signature(result);
                    // An equal signature also means an equal row count, so indexing Alternatives
                    // by the cached error index stays in range.
                    if (formatted.TryGetValue(field.Name, out var cached) && cached.State == current)
                    {
                        for (var i = 0; i < cached.Errors.Length; i++)
                        {
                            if (cached.Errors[i] is { } error)
                            {
                                result.Alternatives[i].IsValidationRuleValid = false;
                                result.Alternatives[i].ErrDescription = error;
                            }
                        }
                    }
                    else
                    {
                        field.Formatter.Execute(Document, result, 0, Progress, cancellation, SrcApplications.ValidationModule);
                        // The cache key is taken after formatting, so a formatter that rewrites
                        // values still hits the cache on the next call; failed rows without a
                        // description get a generic text.
                        formatted[field.Name] = (Signature(result), [.. result.Alternatives.Select(a => a.IsValidationRuleValid == false ? a.ErrDescription ?? "Formatter failed" : null)]);
                    }
                    // Fields with a formatter error skip the rule pass.
                    if (result.Alternatives.Any(a => a.IsValidationRuleValid == false))
                        formatErrors.Add(field.Name);
                }
            }
            foreach (var field in Settings.DocumentValFields)
            {
                if (Result(field.Name) is not { IsValidationFieldIgnored: false } result || EmptyTable(field.Name) || formatErrors.Contains(field.Name))
                    continue;
                // Runs up to two rules in order and stops after the first that leaves a failed
                // row.
                foreach (var rule in new[] { field.ValidationRule, field.ValidationRule2 }.Where(r => r is not null))
                {
                    if (rule is IValidationRuleMulti multi)
                    {
                        if (executed.Add(multi))
                        {
                            // The rule runs once per row of the longest field using it; for fields
                            // with 3 and 5 rows it runs with repeat 0 to 4. With no matching
                            // fields the default is 1.
                            var maximum = Settings.DocumentValFields.Where(f => f.ValidationRuleId == rule.Id || f.ValidationRuleId2 == rule.Id)
                                .Select(f => Result(f.Name)?.Alternatives.Count ?? 0).DefaultIfEmpty(1).Max();
                            // In the service assembly a multi rule runs only once, for repeat 0.
                            var repetitions = Global.ExecutingAssembly == ExecutingAssembly.Service ? 1 : maximum;
                            for (var repeat = 0; repeat < repetitions; repeat++)
                                multi.ExecuteMulti(Document, Document.ExtractionResults.Results, context, 0, Progress, cancellation, Settings, repeat);
                        }
                    }
                    else
                    {
                        // A failure already set by a shared rule from an earlier field stands.
                        if (result!.Alternatives.Any(a => a.IsValidationRuleValid == false))
                            break;
                        // Flags are cleared only when no shared rule has already failed this
                        // field.
                        foreach (var alternative in result!.Alternatives)
                            alternative.IsValidationRuleValid = null;
                        rule!.Execute(Document, result!, 0, Progress, cancellation, SrcApplications.ValidationModule, context);
                    }
                    if (result!.Alternatives.Any(a => a.IsValidationRuleValid == false))
                        break;
                }
                // Visible, writable, not always-valid fields lose confirmation if they need
                // explicit confirmation or were not confirmed initially.
                if ((field.IsConfirm || !result.IsValidationConfirmedInitial) && field.IsVisible && !field.IsReadOnly && !field.IsAlwaysValid)
                    result.IsValidationConfirmed = false;
            }
            foreach (var pair in confirmed)
            {
                // Confirmation returns only if the values equal the stored snapshot; any later
                // change, including one made by the script, leaves the field unconfirmed.
                if (Result(pair.Key) is { } result && pair.Value == Signature(result))
                    result.IsValidationConfirmed = true;
            }
        }
        catch (Exception ex)
        {
            // Any failure inside the passes becomes Error and so makes IsValid false.
            Error = "Formuliercontrole: " + ex.Message;
        }
    }

    /// <summary>
    /// True when an empty-allowed table holds the field and each of its columns has a result with
    /// at most one row and only blank values.
    /// </summary>
    private bool EmptyTable(string name) => Items.OfType<ValidationFormTable>().Any(t =>
        t.AllowEmptyTable && t.HasField(name) && t.Fields.All(f => Result(f.Name) is { Alternatives.Count: <= 1 } r && r.Alternatives.All(a => string.IsNullOrWhiteSpace(a.Value))));

    public bool ValidateForConfirmation()
    {
        Validate();
        if (!IsValid)
            return false;
        // A true result from the script means the document needs further review and blocks
        // confirmation.
        if (script?.Document_Validated(new(Document)) == true)
        {
            Error = "Het document vereist verdere controle volgens het validatiescript.";
            return false;
        }
        // Validates again so changes made by the script are reflected.
        Validate();
        return IsValid;
    }

    public IReadOnlyList<ValidationListItem> Options(string name)
    {
        var field = Field(name) ?? throw new InvalidOperationException("Onbekend veld.");
        // List rules generate their own values; otherwise the script may fill the list, which
        // stays empty without a script.
        if (field.ValidationRule is ValidationRuleList list)
            return list.ListTypeObject.GenerateValues(Document, context, list.AllowEmptyField);
        List<SCValidationListItem> values = [];
        script?.ComboBox_BeforeDropDown(new(Document), name, values);
        return [.. values.Select(v => new ValidationListItem(v.DisplayValue, v.Value))];
    }

    public void Button(string name)
    {
        // Button names are compared case-sensitively, unlike field names.
        if (!Items.OfType<ValidationFormButton>().Any(b => b.Name == name))
            throw new InvalidOperationException("Onbekende actie.");
        ScriptEvent("button:" + name, () => script?.Button_Clicked(new(Document), name));
    }

    /// <summary>
    /// Records or clears the script error under the key, rethrows failures, and validates in both
    /// cases.
    /// </summary>
    internal void ScriptEvent(string key, Action action)
    {
        try
        {
            action();
            scriptErrors.Remove(key);
        }
        catch (Exception ex)
        {
            scriptErrors[key] = ex.Message;
            throw;
        }
        finally { Validate(); }
    }

    /// <summary>
    /// The longest column sets the count; a table without fields gives 0.
    /// </summary>
    public int RowCount(ValidationFormTable table) => table.Fields.Select(f => Result(f.Name)?.Alternatives.Count ?? 0).DefaultIfEmpty().Max();

    /// <summary>
    /// Row changes need at least one column and every column editable.
    /// </summary>
    public bool CanChangeRows(ValidationFormTable table) => table.Fields.Count > 0 && table.Fields.All(f => Editable(f.Name));

    /// <summary>
    /// A null remove appends a row to every column; an index removes that row from every column.
    /// </summary>
    public void ChangeRows(Guid tableId, int? remove = null)
    {
        var table = Items.OfType<ValidationFormTable>().Single(t => t.Id == tableId);
        if (!CanChangeRows(table))
            throw new InvalidOperationException("Deze tabel bevat beschermde velden.");
        // Comparisons with a null remove are false, so appending passes this check.
        if (remove < 0 || remove >= RowCount(table))
            throw new ArgumentOutOfRangeException(nameof(remove));
        if (remove is null && RowCount(table) >= 1000)
            throw new InvalidOperationException("Maximaal 1000 tabelregels.");
        foreach (var field in table.Fields)
        {
            var result = Result(field.Name)!;
            if (remove is { } index)
                result.Alternatives.RemoveAt(index);
            else
                result.Alternatives.Add(new Alternative());
            result.IsValidationModified = true;
            // Changing rows drops the confirmation of every column.
            confirmed.Remove(field.Name);
        }
        // Removing the last row leaves zero rows, and Normalize adds one back.
        Normalize(table);
        Validate();
    }

    /// <summary>
    /// Pads each column to the longest column, at least one row; rows are never removed.
    /// </summary>
    private void Normalize(ValidationFormTable table)
    {
        var target = Math.Max(1, RowCount(table));
        foreach (var field in table.Fields)
        {
            var result = Result(field.Name) ?? throw new InvalidDataException($"Tabelveld '{field.Name}' ontbreekt.");
            while (result.Alternatives.Count < target)
                result.Alternatives.Add(new Alternative());
        }
    }

    public SelectionListLookup OpenLookup(string name)
    {
        // Single throws unless exactly one lookup button has this case-sensitive name.
        var button = Items.OfType<ValidationFormLookupButton>().Single(b => b.Name == name);
        return new(button, this, script);
    }

    /// <summary>
    /// The values as a JSON array, ordered by row, for example ["A",""]; display text and flags are
    /// not part of it.
    /// </summary>
    private static string Signature(IExtractionResult result) =>
        JsonSerializer.Serialize(result.Alternatives.Select(a => a.Value));

    private sealed class SilentProgress : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value)
        {
        }
    }
}
