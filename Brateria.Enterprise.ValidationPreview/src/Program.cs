using Serilog;
using Brateria.Enterprise.ValidationPreview.Extensions;
using Brateria.Enterprise.ValidationPreview.Services;
using Brateria.Enterprise.Common;

// The designer starts this program from its own folder and opens
// http://localhost:5000/validation/{project folder}/ in the browser; the page reads the
// temp/validationpreview.json the designer wrote into that project folder.
var builder = WebApplication.CreateBuilder( args );

// The script events of the validation form run only under a known host.
Global.ExecutingAssembly = ExecutingAssembly.ValidationPreview;

Log.Logger = new LoggerConfiguration()
   .ReadFrom.Configuration( builder.Configuration )
   .CreateLogger();

// Started from the build output (as the designer does), the framework's blazor.server.js is found
// through the static web assets manifest beside the program, whatever the environment.
builder.WebHost.UseStaticWebAssets();

// The host page (_Host.cshtml) sits in src/Pages.
builder.Services.AddRazorPages( options => options.RootDirectory = "/src/Pages" );
builder.Services.AddServerSideBlazor();
builder.Services.AddTelerikBlazor();
builder.Services.AddBlazorModal();
builder.Services.AddScoped<SpinnerService>();
builder.Services.AddScoped<ToastService>();
builder.Services.AddLocalization( options => options.ResourcesPath = "Resources" );

var app = builder.Build();

app.UseStaticFiles();
// blazor.server.js and the other framework files are static web assets since .NET 9.
app.MapStaticAssets();
app.UseRouting();

app.MapBlazorHub();
app.MapFallbackToPage( "/_Host" );

app.Run();
