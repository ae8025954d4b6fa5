using System.Security.Claims;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Monitor.ServiceManagement;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures.DbContexts;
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
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The portal's sign-in, roles and services pages through the classes Program.cs registers, on a main database of their own.
/// Global.AuthenticationType is the portal's process-wide sign-in type, so these run with the core engine tests, alone.
/// </summary>
[Collection("core engine")]
public class PortalTests
{
    private readonly string _connection = TestDatabase.NewConnectionString("portal");

    /// <summary>The portal's services as Program.cs registers them for the pages (main database, security, projects, uploads).</summary>
    internal static ServiceProvider PortalServices(string connection)
    {
        Global.SetAuthenticationType(AuthenticationTypes.Database);
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Brateria"] = connection }).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration).AddSingleton(new ApplicationSettings());
        services.AddDbContextFactory<SqlDbContext>(options => options.UseSqlServer(connection), ServiceLifetime.Singleton);
        services.AddTransient<SecurityService>().AddTransient<ProjectManager>().AddTransient<UploadBatchService>();
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
        return services.BuildServiceProvider();
    }

    /// <summary>The user signed in by /Login, as the cookie gives it back on each request.</summary>
    internal static ClaimsPrincipal SignedIn(string userName) =>
        new(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, CookieAuthenticationDefaults.AuthenticationScheme));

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
            db.Database.EnsureCreated();
        }
        var server = new NpgsqlConnectionStringBuilder(_connection);

        var refused = Login(services);
        Assert.IsType<PageResult>(await refused.OnPostAsync(server.Username!, "wrong-" + server.Password, "/"));
        Assert.Equal("The user name or password is incorrect.", refused.ErrorMessage);
        Assert.False(refused.HttpContext.Response.Headers.ContainsKey("Set-Cookie"));

        var accepted = Login(services);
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
    public async Task ARoleSavedWithItsModulesGrantsThemToItsUserAndReadsBack()
    {
        using var services = PortalServices(_connection);
        var security = services.GetRequiredService<SecurityService>();
        var admin = await security.LoadClaims(SignedIn("admin"));
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            db.SecurityUsers.Single(u => u.UserName == "admin").IsGlobalAdmin = true;
            db.SecurityUsers.Add(new SecurityUser { UserName = "anna", UserExtId = "anna", TenantId = Guid.Empty.ToString() });
            db.SaveChanges();
        }
        admin = await security.LoadClaims(SignedIn("admin"));

        // As the roles page saves a new role and then its edited row (AdminRolesModel.CreateHandler, UpdateHandler).
        Assert.True((await security.CreateRoleAsync(admin, new SecurityRole { Name = "Clerks", NormalizedName = "CLERKS", RoleType = RoleTypes.Security, Claims = [] })).Succeeded);
        var roleId = new SqlDbContext { ConnString = _connection }.SecurityRoles.Single(r => r.Name == "Clerks").Id;
        var saved = await security.UpdateRoleAsync(admin, roleId, "Clerks", "7", ["Overview", "ImportBatch"], [nameof(ClaimTypesGeneral.A_ViewAllUsers)], null, null, null, [], []);
        Assert.True(saved.Succeeded, string.Join("; ", saved.Errors.Select(e => e.Description)));
        Assert.True((await security.UpdateUserAsync(new SqlDbContext { ConnString = _connection }.SecurityUsers.Single(u => u.UserName == "anna").Id, false, false, ["Clerks"], [], "")).Succeeded);

        await security.GetAllRolesAsync(admin, true);
        var claims = security.Roles.Single(r => r.Id == roleId).Claims.ToDictionary(c => c.ClaimType, c => c.ClaimValue);
        Assert.Equal($"{(int)Modules.Overview};{(int)Modules.ImportBatch}", claims[ClaimGroups.Modules.ToString()]);
        Assert.Equal("7", claims[ClaimGroups.Workflows.ToString()]);

        var anna = await security.LoadClaims(SignedIn("anna"));
        Assert.True(anna.HasModule(Modules.Overview, 7));
        Assert.True(anna.HasModule(Modules.ImportBatch, 7));
        Assert.False(anna.HasModule(Modules.Monitor, 7));
        Assert.True(anna.HasGeneralClaim(ClaimTypesGeneral.A_ViewAllUsers, 7));
    }

    [Fact]
    public async Task AServiceStartOnTheServicesPageSetsThePendingFlagThatTheMonitorCarriesOut()
    {
        using var services = PortalServices(_connection);
        int serviceId;
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            var row = new Services { HostName = "host1", ServiceIndex = 1, State = ServiceStates.Stopped };
            db.Services.Add(row);
            db.SaveChanges();
            serviceId = row.Id;
        }

        Assert.True((await services.GetRequiredService<ProjectManager>().StartServiceAsync(serviceId)).Succeeded);
        using (var db = new SqlDbContext { ConnString = _connection })
        {
            Assert.True(db.Services.Single().IsStartPending);
        }

        var controller = new ServiceActionTests.RecordingController();
        await new ServiceActionOrchestrator(new ServiceActionRepository(_connection), controller, null).CheckAndExecuteServiceActionsAsync("host1");
        Assert.Equal(new[] { "start svc1" }, controller.Calls);
        using var after = new SqlDbContext { ConnString = _connection };
        Assert.False(after.Services.Single().IsStartPending);
        Assert.Equal(ServiceStates.Started, after.Services.Single().State);
    }
}
