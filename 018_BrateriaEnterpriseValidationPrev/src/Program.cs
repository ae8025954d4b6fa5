using Serilog;
using Brateria.Enterprise.ValidationPreview.Extensions;
using Brateria.Enterprise.ValidationPreview.Services;

// The designer starts this program from its own folder and opens
// http://localhost:5000/validation/{project folder}/ in the browser; the page reads the
// temp/validationpreview.json the designer wrote into that project folder.
var builder = WebApplication.CreateBuilder( args );

Log.Logger = new LoggerConfiguration()
   .ReadFrom.Configuration( builder.Configuration )
   .CreateLogger();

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
app.UseRouting();

app.MapBlazorHub();
app.MapFallbackToPage( "/_Host" );

app.Run();
