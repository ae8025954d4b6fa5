/*
 * Tests for the portal's sign-in, role, department, external-system, service-start and log-trace
 * paths, each run against the connection string this test instance was given. PortalServices and
 * AddPortalServices build the portal's registrations. SignedIn makes the principal that
 * SecurityService.LoadClaims turns into portal claims, and that call also creates the user row on
 * its first call for a name. Most tests seed rows through SqlDbContext or raw SQL, call one
 * service method or drive one rendered page, then open a new context to check what was stored.
 * Global.SetAuthenticationType changes process-wide state, so the class sits in a shared xUnit
 * collection and does not run in parallel with that collection's other tests.
 */
using System.Security.Claims;
using Brateria.Components.UiProviders;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Monitor.ServiceManagement;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Structures.DbContexts;
using Bunit;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Telerik.Blazor;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The portal's sign-in, roles and services pages through the classes Program.cs registers, on a main database of their own.
/// Global.AuthenticationType is the portal's process-wide sign-in type, so these run with the core engine tests, alone.
/// </summary>
[Collection("core engine")]
public class PortalTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so this initializer runs once per test and
    /// each test gets its own string from TestDatabase.NewConnectionString.
    /// </summary>
    private readonly string _connection = TestDatabase.NewConnectionString("portal");

    /// <summary>The portal's services as Program.cs registers them for the pages (main database, security, projects, uploads).</summary>
    internal static ServiceProvider PortalServices(string connection) => AddPortalServices(new ServiceCollection(), connection).BuildServiceProvider();

    /// <summary>
    /// The page test calls this with bUnit's service collection, so the service tests and the page
    /// test use the same registrations.
    /// </summary>
    private static IServiceCollection AddPortalServices(IServiceCollection services, string connection)
    {
        // This sets the process-wide sign-in type before any service is resolved, and the sign-in
        // tests depend on it.
        Global.SetAuthenticationType(AuthenticationTypes.Database);
        // The in-memory configuration supplies ConnectionStrings:Brateria, so services that read
        // the connection from IConfiguration reach the same test database.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Brateria"] = connection }).Build();
        services.AddLogging().AddSingleton<IConfiguration>(configuration).AddSingleton(new ApplicationSettings());
        // The factory itself is a singleton, and every resolved service shares it to create
        // short-lived contexts.
        services.AddDbContextFactory<SqlDbContext>(options => options.UseSqlServer(connection), ServiceLifetime.Singleton);
        services.AddTransient<SecurityService>().AddTransient<ProjectManager>().AddTransient<UploadBatchService>();
        // Cookie authentication is the default scheme, so a successful sign-in writes a Set-Cookie
        // header with the default cookie name that the login test looks for.
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
        return services;
    }

    /// <summary>The user signed in by /Login, as the cookie gives it back on each request.</summary>
    internal static ClaimsPrincipal SignedIn(string userName) =>
        new(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, CookieAuthenticationDefaults.AuthenticationScheme));

    /// <summary>
    /// Builds LoginModel outside the MVC pipeline. RequestServices points at the provider so the
    /// sign-in can find the authentication services, and the UrlHelper lets the page build its
    /// redirect. Each call has its own DefaultHttpContext, so response headers from one attempt
    /// never carry into the next.
    /// </summary>
    private static LoginModel Login(IServiceProvider services)
    {
        var http = new DefaultHttpContext { RequestServices = services };
        var action = new ActionContext(http, new RouteData(), new Microsoft.AspNetCore.Mvc.RazorPages.CompiledPageActionDescriptor());
        return new LoginModel(services.GetRequiredService<IConfiguration>()) { PageContext = new PageContext(action), Url = new UrlHelper(action) };
    }

    [Fact]
    public async Task ADatabaseUserSignsInWithThePasswordTheDatabaseAcceptsAndAWrongOneIsRefused()
    {
        using var services = PortalServices(_connection);
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            // EnsureCreated builds the schema from the model before the first sign-in needs the
            // user tables.
            db.Database.EnsureCreated();
        }
        // The database server's own user name and password serve as the portal credentials,
        // because under the database sign-in type the login is checked against the database.
        var server = new NpgsqlConnectionStringBuilder(_connection);

        var refused = Login(services);
        // A wrong password re-renders the page (PageResult) with the error message, and no cookie
        // is issued.
        Assert.IsType<PageResult>(await refused.OnPostAsync(server.Username!, "wrong-" + server.Password, "/"));
        Assert.Equal("The user name or password is incorrect.", refused.ErrorMessage);
        Assert.False(refused.HttpContext.Response.Headers.ContainsKey("Set-Cookie"));

        var accepted = Login(services);
        // The correct password redirects to the return URL given here, "/".
        var result = await accepted.OnPostAsync(server.Username!, server.Password!, "/");
        Assert.Equal("/", Assert.IsType<RedirectResult>(result).Url);
        Assert.Contains(".AspNetCore.Cookies", accepted.HttpContext.Response.Headers.SetCookie.ToString());

        // The claims transformer's next step: the signed-in name is the portal user, made on first sign-in.
        var claims = await services.GetRequiredService<SecurityService>().LoadClaims(SignedIn(server.Username!));
        Assert.Equal(server.Username, claims.User.UserName);
        using var check = new SqlDbContext { ConnString = _connection };
        Assert.Single(check.SecurityUsers, u => u.UserExtId == server.Username);
    }

    [Fact]
    public async Task ARequestWithoutARemoteAddressPassesTheStepThatLogsItsUserAndAddress()
    {
        // As a Unix socket listener or an in-memory host hands a request on: without a remote IP address.
        var reached = false;
        // A DefaultHttpContext has no connection remote address, so the test passes only if the
        // middleware reaches its next delegate without throwing.
        await new Portal.Data.LogUserNameMiddleware(_ => { reached = true; return Task.CompletedTask; }).Invoke(new DefaultHttpContext());
        Assert.True(reached);
    }

    [Fact]
    public async Task ARoleSavedWithItsModulesGrantsThemToItsUserAndReadsBack()
    {
        using var services = PortalServices(_connection);
        var security = services.GetRequiredService<SecurityService>();
        // This first call creates the admin row that is then made global admin. The second call
        // reloads the claims so they reflect that flag.
        var admin = await security.LoadClaims(SignedIn("admin"));
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            db.SecurityUsers.Single(u => u.UserName == "admin").IsGlobalAdmin = true;
            // The new user's TenantId is the empty Guid written as a string.
            db.SecurityUsers.Add(new SecurityUser { UserName = "anna", UserExtId = "anna", TenantId = Guid.Empty.ToString() });
            db.SaveChanges();
        }
        admin = await security.LoadClaims(SignedIn("admin"));

        // As the roles page saves a new role and then its edited row (AdminRolesModel.CreateHandler, UpdateHandler).
        Assert.True((await security.CreateRoleAsync(admin, new SecurityRole { Name = "Clerks", NormalizedName = "CLERKS", RoleType = RoleTypes.Security, Claims = [] })).Succeeded);
        var roleId = new SqlDbContext { ConnString = _connection }.SecurityRoles.Single(r => r.Name == "Clerks").Id;
        // Sets the role's name, workflow "7", two modules given by name and one general claim. The
        // remaining arguments are null or empty lists.
        var saved = await security.UpdateRoleAsync(admin, roleId, "Clerks", "7", ["Overview", "ImportBatch"], [nameof(ClaimTypesGeneral.A_ViewAllUsers)], null, null, null, [], []);
        Assert.True(saved.Succeeded, string.Join("; ", saved.Errors.Select(e => e.Description)));
        Assert.True((await security.UpdateUserAsync(new SqlDbContext { ConnString = _connection }.SecurityUsers.Single(u => u.UserName == "anna").Id, false, false, ["Clerks"], [], "")).Succeeded);

        // This call fills security.Roles, which is read just below.
        await security.GetAllRolesAsync(admin, true);
        var claims = security.Roles.Single(r => r.Id == roleId).Claims.ToDictionary(c => c.ClaimType, c => c.ClaimValue);
        // Modules are stored as one claim: the modules' enum integers joined with ';' in the order
        // they were given.
        Assert.Equal($"{(int)Modules.Overview};{(int)Modules.ImportBatch}", claims[ClaimGroups.Modules.ToString()]);
        Assert.Equal("7", claims[ClaimGroups.Workflows.ToString()]);

        var anna = await security.LoadClaims(SignedIn("anna"));
        // The user's claims come from the role assigned above. Both granted modules pass for
        // workflow 7, and Monitor, which was never granted, fails.
        Assert.True(anna.HasModule(Modules.Overview, 7));
        Assert.True(anna.HasModule(Modules.ImportBatch, 7));
        Assert.False(anna.HasModule(Modules.Monitor, 7));
        Assert.True(anna.HasGeneralClaim(ClaimTypesGeneral.A_ViewAllUsers, 7));
    }

    [Fact]
    public async Task ARoleStillHeldByAUserIsNotDeletedAndTheRefusalNamesTheUser()
    {
        using var services = PortalServices(_connection);
        int roleId;
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            db.Database.EnsureCreated();
            var role = new SecurityRole { Name = "Clerks", NormalizedName = "CLERKS", RoleType = RoleTypes.Security };
            var anna = new SecurityUser { UserName = "anna", UserExtId = "anna", Email = "anna@example.org", TenantId = Guid.Empty.ToString() };
            // Adding only the join row also inserts the new user and the new role it references.
            // SaveChanges then fills role.Id.
            db.Add(new SecurityUserRole { User = anna, Role = role });
            db.SaveChanges();
            roleId = role.Id;
        }

        // As the roles page deletes a row (AdminRolesModel.DeleteHandler).
        var refused = await services.GetRequiredService<SecurityService>().DeleteRoleAsync(roleId);

        Assert.False(refused.Succeeded);
        // The refusal carries exactly one error, and that error names the holder by email.
        Assert.Equal("Role is attached to users 'anna@example.org' and cannot be removed.", Assert.Single(refused.Errors).Description);
    }

    [Fact]
    public async Task AnExternalSystemRefusedForALackingTenantListIsNotStoredSoItCanBeCreatedAgainWithItsTenant()
    {
        using var services = PortalServices(_connection);
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            db.Database.EnsureCreated();
            db.Add(new Tenants { TenantId = "tenant", Name = "Default", IsActive = true });
            db.SaveChanges();
        }
        var security = services.GetRequiredService<SecurityService>();

        // As the external systems page creates a row (AdminExternalSystems.CreateHandler), once without a tenant list.
        Assert.False((await security.CreateExternalSystemAsync(new ExternalSystems { Name = "Erp", ClientSecret = "secret" }, null)).Succeeded);
        var again = await security.CreateExternalSystemAsync(new ExternalSystems { Name = "Erp", ClientSecret = "secret" }, ["Default"]);

        Assert.True(again.Succeeded, string.Join("; ", again.Errors.Select(e => e.Description)));
        using var check = new SqlDbContext { ConnString = _connection };
        // Single throws if the refused attempt had left a second ExternalSystems row, so this also
        // checks that nothing was stored on refusal. The surviving row has exactly one tenant
        // link, to Default.
        Assert.Equal("Default", check.ExternalSystems.Include(e => e.ExternalSystemTenants).ThenInclude(t => t.Tenant).Single().ExternalSystemTenants.Single().Tenant.Name);
    }

    [Fact]
    public async Task AServiceStartOnTheServicesPageSetsThePendingFlagThatTheMonitorCarriesOut()
    {
        using var services = PortalServices(_connection);
        int serviceId;
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            // ServiceIndex 1 is why the monitor's recorded call below reads "start svc1".
            var row = new Services { HostName = "host1", ServiceIndex = 1, State = ServiceStates.Stopped };
            db.Services.Add(row);
            db.SaveChanges();
            serviceId = row.Id;
        }

        // StartServiceAsync only sets IsStartPending. The row is still Stopped until the monitor
        // acts on the flag.
        Assert.True((await services.GetRequiredService<ProjectManager>().StartServiceAsync(serviceId)).Succeeded);
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            Assert.True(db.Services.Single().IsStartPending);
        }

        var controller = new ServiceActionTests.RecordingController();
        // The orchestrator reads the pending flags for host1, makes the start call on the
        // recording controller, clears the flag and sets the state to Started.
        await new ServiceActionOrchestrator(new ServiceActionRepository(_connection), controller, null).CheckAndExecuteServiceActionsAsync("host1");
        Assert.Equal(new[] { "start svc1" }, controller.Calls);
        using var after = new SqlDbContext { ConnString = _connection };
        Assert.False(after.Services.Single().IsStartPending);
        Assert.Equal(ServiceStates.Started, after.Services.Single().State);
    }

    [Fact]
    public async Task DepartmentsAddedAndEditedOnTheirPageByClickingTheirCellsAreStoredAsEnteredWithOneSaveEach()
    {
        await using var ctx = new BunitContext();
        // Loose mode makes JavaScript calls that have no setup return defaults instead of throwing
        // during render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // The page's services as Program.cs registers them.
        AddPortalServices(ctx.Services, _connection).AddScoped<SpinnerService>().AddScoped<ToastService>().AddBlazorModal();
        ctx.Services.AddEvviviaUi<HtmlUiProvider>().AddTelerikBlazor().AddLocalization(options => options.ResourcesPath = "Resources");
        // The page renders for an authorized user named admin, matching the row made by LoadClaims
        // below.
        ctx.AddAuthorization().SetAuthorized("admin");

        // The first administrator as README makes him: his user row from the first sign-in, then global admin, the tenant of
        // his sign-in and a role of every workflow and module; two projects, each with an account named Inbox, and a department.
        await ctx.Services.GetRequiredService<SecurityService>().LoadClaims(SignedIn("admin"));
        await using (var sql = new NpgsqlConnection(_connection))
        {
            await sql.OpenAsync();
            // Raw SQL seeds the rows. The Archive row is the only department the grid starts with,
            // as the check after the edit shows. The accounts insert cross-joins projects with
            // tenants, so each of the two projects gets one Inbox account for the single tenant.
            await new NpgsqlCommand("""
                UPDATE "SecurityUsers" SET "IsGlobalAdmin" = true WHERE "UserName" = 'admin';
                INSERT INTO "Tenants" ("TenantId","Name","IsActive") VALUES ('00000000-0000-0000-0000-000000000000','Default',true);
                INSERT INTO "SecurityRoles" ("Name","NormalizedName","RoleType") VALUES ('Administrators','ADMINISTRATORS',0),('Archive','ARCHIVE',1);
                INSERT INTO "SecurityRoleClaims" ("ClaimType","ClaimValue","RoleId")
                  SELECT c.t, c.v, r."Id" FROM "SecurityRoles" r, (VALUES ('Workflows','-1'),('Modules','-1')) AS c(t,v) WHERE r."Name"='Administrators';
                INSERT INTO "SecurityUserRole" ("UserId","RoleId")
                  SELECT u."Id", r."Id" FROM "SecurityUsers" u, "SecurityRoles" r WHERE u."UserName"='admin' AND r."Name"='Administrators';
                INSERT INTO "Projects" ("ProjectGuid","Name","Path","IsActive","IsApiVisible") VALUES (gen_random_uuid(),'Sample','/srv',true,true),(gen_random_uuid(),'Records','/srv/r',true,true);
                INSERT INTO "Accounts" ("AccountGuid","Name","IsActive","IsApiVisible","IsGlobal","ProjectId","TenantId")
                  SELECT gen_random_uuid(),'Inbox',true,true,false,p."Id",t."Id" FROM "Projects" p, "Tenants" t;
                """, sql).ExecuteNonQueryAsync();
        }

        // Rendering starts the page's asynchronous load, so the test waits for the Archive cell
        // before it clicks anything.
        var page = ctx.Render<AdminDepartments>();
        // The page's load ends with the stored departments in its grid.
        page.WaitForElement("div[title=Archive]");
        var toasts = ctx.Services.GetRequiredService<ToastService>();

        // Each event is awaited to its handler's end, as the browser's next event comes after the page's answer.
        // The stored department: Edit, then its name cell; Save pressed takes the focus from the cell, then clicks.
        await page.Find("button[title=Button_Department_Modify]").ClickAsync(new());
        await page.Find("div[title=Archive]").ParentElement!.ClickAsync(new());
        // After Edit and the name-cell click, the grid has exactly one edit row, and its first
        // cell holds the name input.
        var edited = page.Find("tr.k-grid-edit-row");
        await edited.Children[0].QuerySelector("input")!.ChangeAsync(new() { Value = "Archives" });
        var save = edited.QuerySelector("button[title=Button_Department_Save]")!;
        // The focus-out is started before the Save click and awaited after it, following the
        // browser's order: blur, then click. A second save from this overlap would show as an
        // extra toast.
        var leave = edited.Children[0].FocusOutAsync(new());
        await save.ClickAsync(new());
        await leave;
        // Exactly one Updated toast shows that the focus-out and the click together saved once.
        Assert.Equal(["Message_Department_Updated"], toasts.Messages.Select(m => m.Title));
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            Assert.Equal("Archives", db.SecurityRoles.Single(r => r.RoleType == RoleTypes.Department).Name);
        }

        await page.FindAll("button").Single(b => b.TextContent.Contains("Button_Department_Add")).ClickAsync(new());
        // Cell looks the edit row up again on each use, because re-renders replace the elements.
        AngleSharp.Dom.IElement Cell(int index) => page.Find("tr.k-grid-edit-row").Children[index];
        await Cell(0).QuerySelector("input")!.ChangeAsync(new() { Value = "Sales" });
        // From the name to the projects cell and its option list, filtered by what is typed, then to the accounts cell and its
        // last option, the Inbox of Sample (the accounts are ordered by project).
        await Cell(1).ClickAsync(new());
        await Cell(1).QuerySelector(".evvivia-multiselect__control")!.ClickAsync(new());
        await Cell(1).QuerySelector("input")!.InputAsync(new() { Value = "sam" });
        // Typing "sam" filters the project options down to Sample alone.
        Assert.Equal(["Sample"], page.FindAll("[role=option]").Select(o => o.GetAttribute("title")));
        await page.Find("[role=option]").ClickAsync(new());
        await Cell(2).ClickAsync(new());
        await Cell(2).QuerySelector(".evvivia-multiselect__control")!.ClickAsync(new());
        await page.FindAll("[role=option]").Last().ClickAsync(new());
        await Cell(1).ClickAsync(new());
        await page.Find("button[title=Button_Department_Save]").ClickAsync(new());

        // WaitForAssertion reruns the check until it passes or 10 seconds pass, because the save
        // finishes asynchronously after the click returns.
        page.WaitForAssertion(() =>
        {
            using var db = new SqlDbContext { ConnString = _connection };
            var role = db.SecurityRoles.Include(r => r.Claims).Single(r => r.Name == "Sales");
            // The department's project and account claims hold the database ids written as
            // strings.
            Assert.Equal(db.Projects.Single(p => p.Name == "Sample").Id.ToString(), role.Claims.Single(c => c.ClaimType == "Projects").ClaimValue);
            Assert.Equal(db.Accounts.Single(a => a.Project.Name == "Sample").Id.ToString(), role.Claims.Single(c => c.ClaimType == "Accounts").ClaimValue);
        }, TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void TheLogTraceOfABatchHoldsTheLinesOfItsProcessFromTheLogFileTheServiceWrote()
    {
        var folder = TestPdf.NewFolder();
        var host = Global.ExecutingAssembly;
        // Global.ExecutingAssembly is switched to Service only while LoggingSettings is built, so
        // the settings take the service's log file name. It is restored at once because it is
        // process-wide.
        Global.ExecutingAssembly = ExecutingAssembly.Service;
        var logging = new Brateria.Enterprise.Core.Settings.LoggingSettings { LogFolder = folder, CurrentLogFileName = "" };
        Global.ExecutingAssembly = host;
        // The line is written to the path the settings built, tagged with process id 7, which the
        // trace below asks for.
        File.WriteAllLines(logging.CurrentLogFileName, ["2026-01-05 10:00:00 - Thread 4 : [PID=7] Batch imported"]);
        // The user the service's steps are stored with, as the monitor page splits it.
        var user = (Environment.MachineName + "\\Service_" + Global.ResolveServiceIndex(1)).Split('\\');
        var file = new Brateria.Enterprise.Portal.Data.Monitor.LogTracer.LogTraceFile { Host = user[0], Service = user[1], Date = DateTime.Now.ToString("yyyyMMdd") };

        // The trace is asked for process 7 and must return that process's line from the file
        // written above.
        Assert.Contains("[PID=7] Batch imported", new Brateria.Enterprise.Portal.Data.Monitor.LogTracer(folder).Trace([file], 7, false));
    }
}
