using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Core.Settings;
using Newtonsoft.Json;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The routing projects of a project, as the Designer's ProjectsViewModel adds, copies, pastes, edits and removes them,
/// saved and loaded through CoreSettings.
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
}
