/*
 * Runs a lookup dialog for a selection-list form. The constructor picks the database, the visible
 * columns and the field mappings from the lookup button, then seeds Searches with the form's
 * current values. Search turns the non-blank filters into a query and stores up to 100 rows as
 * column-to-value dictionaries. Select copies one row into the form through the mappings, raises
 * the script's lookup-closed event and revalidates, so Search must run before Select.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListLookup
{
    private readonly BaseDatabase database;
    private readonly SelectionListForm form;
    private readonly ValidationScriptBase script;
    private readonly IReadOnlyList<LookupFieldMapping> mappings;

    public ValidationFormLookupButton Button { get; }
    public IReadOnlyList<LookupFieldVisibility> Columns { get; }
    public Dictionary<string, string> Searches { get; } = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<Dictionary<string, string>> Rows { get; private set; } = Array.Empty<Dictionary<string, string>>();

    internal SelectionListLookup(ValidationFormLookupButton button, SelectionListForm form,
        ValidationScriptBase script)
    {
        Button = button;
        this.form = form;
        this.script = script;
        // Either lookup type supplies the database; any other type, or a missing database, throws.
        database = button.LookupTypeObject switch
        {
            ValidationFormLookupBaseDatabase baseDb => baseDb.Database,
            ValidationFormLookupValidationRule ruleLookup => ruleLookup.ValidationRule?.Database,
            _ => null
        } ?? throw new InvalidOperationException("De lookupdatabase ontbreekt in het profiel.");
        mappings = button.LookupTypeObject.FieldMappings;
        Columns = button.LookupTypeObject.FieldVisibilities.Where(v => v.IsVisible).ToList();
        // For a validation-rule lookup, the rule's fields replace the button's own column and
        // mapping settings.
        if (button.LookupTypeObject is ValidationFormLookupValidationRule
            {
                ValidationRule: { } rule
            })
        {
            // Only fields with VisibleIndex above zero become columns, in ascending VisibleIndex
            // order.
            Columns = rule.Fields.Where(f => f.VisibleIndex > 0).OrderBy(f => f.VisibleIndex).Select(f =>
                new LookupFieldVisibility
                {
                    Name = f.Name, DisplayName = f.DisplayName, IsVisible = true
                }).ToList();
            // Each document field can give up to two mappings, one from each of its two rule
            // slots, when that slot points at this rule and names a rule field.
            mappings = form.Settings.DocumentValFields.SelectMany(f =>
                new[]
                {
                    (f.ValidationRule, f.ValidationRuleField), (f.ValidationRule2, f.ValidationRuleField2)
                }.Where(x => x.Item1?.Id == rule.Id && x.Item2 != null).Select(x => new LookupFieldMapping
                {
                    FieldName = f.Name, LookupName = x.Item2!.Name, IsInstantSearch = x.Item2.IsSearch
                })).ToList();
        }

        // Every column starts with an empty filter, and instant-search mappings then overwrite
        // their column with the form's current value; keys ignore case.
        foreach (var c in Columns)
        {
            Searches[c.Name] = "";
        }

        foreach (var m in mappings.Where(m => m.IsInstantSearch))
        {
            Searches[m.LookupName] = form.Value(m.FieldName);
        }
    }

    public void Search()
    {
        // Blank filters are dropped, and any filter name that is not among SelectedColumns throws
        // before a query is built.
        var p = Searches.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToDictionary(p => p.Key, p => p.Value);
        if (p.Keys.Any(k => !database.SelectedColumns.Contains(k)))
        {
            throw new InvalidOperationException("Onbekende lookupkolom.");
        }

        List<LocalDbData> rows;
        if (database is LocalDatabase local)
        {
            rows = local.GetRecordsByQuery(p);
        }
        else if (database is RelationalDatabase relational)
        {
            // Each filter gets a parameter name by position: with filters on Name and City, these
            // are p0 and p1.
            var items = p.Select((p, i) => (p.Key, Name: "p" + i, p.Value)).ToList();
            // MySql names get double quotes with inner quotes doubled. For other types the name
            // must come back from ValidateSqlIdentifier unchanged, and it is then wrapped in
            // brackets for SqlServer or in double quotes otherwise.
            static string q(RelationalDatabase db, string value) =>
                db.DbType == RelationalDbTypes.MySql ? "\"" + value.Replace("\"", "\"\"") + "\"" :
                RelationalDatabase.ValidateSqlIdentifier(value) != value ? throw new InvalidOperationException("Ongeldige lookupkolom.") :
                db.DbType == RelationalDbTypes.SqlServer ? "[" + value + "]" : "\"" + value + "\"";
            var prefix = relational.DbType == RelationalDbTypes.Oracle ? ":" : "@";
            var where = items.Count == 0 ? "" : " WHERE " + string.Join(" AND ", items.Select(p =>
                q(relational, p.Item1) + " LIKE " + prefix + p.Item2));
            // At most 101 rows are requested, and only the first 100 are kept below.
            var top = relational.DbType == RelationalDbTypes.SqlServer ? "TOP 101 " : "";
            var limit = relational.DbType == RelationalDbTypes.MySql ? " LIMIT 101" :
                relational.DbType == RelationalDbTypes.Oracle ? " FETCH FIRST 101 ROWS ONLY" : "";
            // For SqlServer with a filter on Name this gives "SELECT TOP 101 * FROM <table> WHERE
            // [Name] LIKE @p0". Filter values travel only as parameters and are used with LIKE
            // exactly as typed.
            rows = relational.GetRecordsByQuery("SELECT " + top + "* FROM " + relational.GetSafeTableReference() +
                                                where + limit,
                items.ToDictionary(p => p.Name, p => p.Value));
        }
        else
        {
            throw new InvalidOperationException("Niet-ondersteunde lookupdatabase.");
        }

        // Cells are matched by position: the i-th selected column takes the Key of the row's i-th
        // field. Column names that differ only in case make ToDictionary throw.
        Rows = rows.Take(100).Select(row => database.SelectedColumns.Select((column, i) => (column, row.Fields[i].Key))
            .ToDictionary(p => p.column, p => p.Key, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    public void Select(int index)
    {
        // An index outside Rows throws here.
        var row = Rows[index];
        // Every mapping is checked before any value is written, so a failed check leaves the form
        // unchanged.
        foreach (var m in mappings)
        {
            if (form.Field(m.FieldName) == null || form.Result(m.FieldName) == null ||
                !row.ContainsKey(m.LookupName))
            {
                throw new InvalidOperationException("Een geconfigureerde lookupmapping ontbreekt.");
            }
        }

        foreach (var m in mappings)
        {
            form.ApplyLookupValue(m.FieldName, row[m.LookupName]);
        }

        // The script handler runs only when a script exists, and it gets the chosen row after the
        // form values are applied; validation runs last.
        form.ScriptEvent("lookup:" + Button.Name,
            () => script?.LookupDialog_Closed(new SCDocument(form.Document), Button.Name,
                new SCLookupResult(row)));
        form.Validate();
    }
}
