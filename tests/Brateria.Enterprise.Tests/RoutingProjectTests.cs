using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Core.Settings;
using Newtonsoft.Json;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The routing projects of a project, as the Designer's ProjectsViewModel adds, copies, pastes, edits and removes them,
/// and its locators, databases, validation rules and formatters as the Designer pastes them, saved and loaded through
/// CoreSettings.
/// </summary>
[Collection("core engine")]
public class RoutingProjectTests : IDisposable
{
    private readonly ExecutingAssembly _host = Global.ExecutingAssembly;

    public RoutingProjectTests() => Global.ExecutingAssembly = ExecutingAssembly.Designer;

    public void Dispose() => Global.ExecutingAssembly = _host;

    [Fact]
    public void RoutingProjectsAddedPastedEditedAndRemovedAreKeptByTheProject()
    {
        var settings = RulesflowTests.NewProject();
        ProjectsCollection.ClearCollections();
        var projects = ProjectsCollection.Projects;
        // ADD, then EDIT: the settings dialog saves its copy over the project.
        projects.Add(new Project { Name = "<Project 1>" });
        var edited = ProjectsCollection.LoadSettingsCopy(projects[0].Id, projects);
        edited.Name = "Archive";
        edited.ProjectPath = "/srv/projects/Archive/Archive.ocf";
        ProjectsCollection.SaveSettings(edited, false, projects);
        projects.Add(new Project { Name = "<Project 2>" });
        // COPY and PASTE go through the clipboard as the Designer writes it (DesignerClipboard: the compact JSON with
        // the type name); the copy gets a free name and an id of its own.
        var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        using var json = new StringWriter();
        serializer.Serialize(json, projects[0], typeof(object));
        var pasted = (Project)serializer.Deserialize<object>(new JsonTextReader(new StringReader(json.ToString())))!;
        pasted.Name += "_1";
        pasted.Id = Guid.NewGuid();
        projects.Add(pasted);
        // REMOVE.
        projects.RemoveAt(1);

        RulesflowTests.SavedAndLoaded(settings);

        Assert.Equal([("Archive", edited.Id), ("Archive_1", pasted.Id)], ProjectsCollection.Projects.Select(p => (p.Name, p.Id)));
        Assert.All(ProjectsCollection.Projects, p => Assert.Equal("/srv/projects/Archive/Archive.ocf", p.ProjectPath));
    }

    [Fact]
    public void ComponentsPastedIntoAnotherProjectAreAddedUnderAFreeNameOrOverwriteTheOneOfTheirName()
    {
        RulesflowTests.NewProject();
        var serializer = BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Auto);
        T Copied<T>(T component)
        {
            using var json = new StringWriter();
            serializer.Serialize(json, component, typeof(object));
            return (T)serializer.Deserialize<object>(new JsonTextReader(new StringReader(json.ToString())))!;
        }
        var copied = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number" };
        copied.Patterns[0].SearchPattern = @"\d{4}-\d{4}";
        var locator = Copied(copied);
        var rule = Copied(new ValidationRuleRegex { Id = Guid.NewGuid(), Name = "Postcode", ErrDescription = "No postcode" });
        var formatter = Copied(new FieldFormatterDate { Id = Guid.NewGuid(), Name = "Date", OutputFormat = "yyyy-MM-dd" });
        var database = Copied(new LocalDatabase { Id = Guid.NewGuid(), Name = "Customers", ConnectionString = "/srv/customers.csv" });

        // The other project has a locator and a rule of the same names.
        var project = RulesflowTests.NewProject();
        var existing = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number" };
        LocatorsCollection.FormatLocators.Add(existing);
        ValidationRulesCollection.RegexValidationRules.Add(new ValidationRuleRegex { Id = Guid.NewGuid(), Name = "Postcode", ErrDescription = "Old" });
        // PasteProfileDialogViewModel.ApplyToCollections: the locator under the dialog's free name, the rule overwriting, the
        // formatter and database added as new.
        Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();
        locator.Name = "Invoice number_1";
        LocatorsCollection.AddItemGlobal(locator, true);
        ValidationRulesCollection.ReplaceItemGlobal(rule);
        FieldFormattersCollection.AddItemGlobal(formatter, false);
        DatabasesCollection.AddItemGlobal(database, false);
        Global.UpdatedStoredIds = null;

        RulesflowTests.SavedAndLoaded(project);

        Assert.Equal([(existing.Id, "Invoice number"), (locator.Id, "Invoice number_1")], LocatorsCollection.FormatLocators.Select(p => (p.Id, p.Name)));
        Assert.Equal(@"\d{4}-\d{4}", LocatorsCollection.FormatLocators[1].Patterns[0].SearchPattern);
        Assert.Equal((rule.Id, "No postcode"), ValidationRulesCollection.RegexValidationRules.Select(p => (p.Id, ((ValidationRuleRegex)p).ErrDescription)).Single());
        Assert.Equal("yyyy-MM-dd", ((FieldFormatterDate)Assert.Single(FieldFormattersCollection.DateFieldFormatters, p => p.Id == formatter.Id)).OutputFormat);
        Assert.Equal("/srv/customers.csv", ((LocalDatabase)Assert.Single(DatabasesCollection.LocalDatabases, p => p.Id == database.Id)).ConnectionString);
    }
}
