/*
 * Starts the portal as an ASP.NET Core host with Razor Pages, a server-side Blazor hub and
 * controllers, unless the first argument is "secrets", which runs a secrets tool instead. Main
 * first builds a bootstrap configuration for the early Serilog logger. It then rebuilds the host's
 * configuration from the same JSON files and environment variables plus the secret provider, and
 * fills credentials into it from a secret manager. The configured authentication type picks one of
 * five sign-in setups and, through a static global, whether SAML middleware joins the pipeline.
 * After the build, the middleware order, endpoints, licenses and the initial project load are set
 * before Run blocks.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Collections.Immutable;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.MvcCore;
using ITfoxtec.Identity.Saml2.MvcCore.Configuration;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using ITfoxtec.Identity.Saml2.Util;

using Serilog;
using Serilog.Settings.Configuration;

using Brateria.Components.UiProviders;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Brateria.Enterprise.Portal.Authentication;
using Brateria.Enterprise.Portal.Data.AuthenticationProviders;
using Microsoft.Identity.Web.UI;
using Brateria.Enterprise.Portal.Data.Requirements;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.HealthChecks;
using Brateria.Enterprise.Portal.RateLimiting;
using Brateria.Enterprise.Portal.Security;
using Brateria.Enterprise.Portal.StartupValidation;

using Brateria.Enterprise.Portal.Extensions;

using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Validation;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Storage;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.AuthenticationOptions;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Security.CredentialStore;
using Brateria.Enterprise.Security.Extensions;
using Brateria.Enterprise.Security.Tools;

using GlobalApp = Brateria.Enterprise.Common.Global;

public class Program
{
   // Changed Main to async Main so we can await asynchronous calls
   private static async Task Main( string[] args )
   {
      // Only an exact, case-sensitive "secrets" as the first argument switches to the secrets
      // tool. The web host is then never built, and the full argument array, including "secrets",
      // is passed on.
      if( args.Length > 0 && args[0] == "secrets" )
      {
         await HandleSecretsCommand( args );
         return;
      }

      // Build a separate configuration for initial bootstrapping so secret provider/base URL is available
      var environmentName = Environment.GetEnvironmentVariable( "ASPNETCORE_ENVIRONMENT" ) ?? Environment.GetEnvironmentVariable( "DOTNET_ENVIRONMENT" ) ?? Environments.Production;

      // The environment name comes from ASPNETCORE_ENVIRONMENT, then DOTNET_ENVIRONMENT, then
      // Production, so with neither variable set appsettings.Production.json is tried. Environment
      // variables are added last and override both JSON files.
      var bootstrapBuilder = new ConfigurationBuilder()
              .AddJsonFile( "appsettings.json" )
              .AddJsonFile( $"appsettings.{environmentName}.json", optional: true )
              .AddEnvironmentVariables();

      // This first build exists to read InstanceName, which names the secret provider added next.
      // Without a value the fixed portal name is used.
      var bootstrapConfig = bootstrapBuilder.Build();

      var instanceNameForSecrets = bootstrapConfig["InstanceName"] ?? "Brateria.Enterprise.Portal";
      bootstrapBuilder.AddBrateriaSecretProvider( instanceNameForSecrets, environmentName );

      // Building again includes the secret provider's source. The result, after
      // ApplyBrateriaRuntimeSecrets, feeds only the bootstrap logger below.
      var bootstrapConfigWithSecrets = bootstrapBuilder.Build()
         .ApplyBrateriaRuntimeSecrets( environmentName );

      // This static logger serves the code that runs before the host's own Serilog setup below
      // takes effect.
      Log.Logger = new LoggerConfiguration()
         .ReadFrom.Configuration( bootstrapConfigWithSecrets )
         .CreateLogger();

      // The same instance supplies the host logger's level switch and is registered as a singleton
      // below. Any service that resolves ApplicationSettings therefore reaches the switch that
      // controls the minimum log level at runtime.
      var appState = new ApplicationSettings();
      var builder = WebApplication.CreateBuilder( args );
      // The components' scripts and styles (026 and the stand-ins' _content) are served from the
      // build output in every environment, as a published portal serves them.
      builder.WebHost.UseStaticWebAssets();

      // Clearing drops the sources CreateBuilder added by default, such as command-line arguments.
      // The host then reads only the two JSON files, the environment variables and the secret
      // provider, the same set as the bootstrap configuration.
      builder.Configuration.Sources.Clear();
      builder.Configuration.AddJsonFile( "appsettings.json" )
             .AddJsonFile( $"appsettings.{builder.Environment.EnvironmentName}.json", optional: true )
             .AddEnvironmentVariables();

      // InstanceName is read again from the host configuration. It names both the secret provider
      // and the prefix passed to CreateSecretConfigurationManager below.
      var instanceName = builder.Configuration["InstanceName"] ?? "Brateria.Enterprise.Portal";
      builder.Configuration.AddBrateriaSecretProvider( instanceName, builder.Environment );
      builder.Configuration.ApplyBrateriaRuntimeSecrets( builder.Environment );

      // The storage mode and the training store's connection string are handed to static setup
      // before any service is built.
      FileStorageProvider.Use( builder.Configuration[ "Storage:Mode" ] );
      global::Brateria.Enterprise.Structures.Training.TrainingStoreBootstrapper.Configure(
         builder.Configuration.GetConnectionString( "Brateria" ) );

      // Defaults to false when the key is missing. The flag only decides below whether the rate
      // limiter middleware is added; the rate limiting services are registered either way.
      var rateLimitingEnabled = builder.Configuration.GetValue( "RateLimiting:Enabled", false );
      // Read with the Development flag passed in. Below, these options set the Blazor
      // detailed-errors flag and decide whether security headers are added.
      var portalHardening = PortalHardeningOptions.FromConfiguration( builder.Configuration, builder.Environment.IsDevelopment() );

      builder.Services.AddPortalAuthenticationConfiguration( builder.Configuration, instanceName );
      // Built directly rather than resolved from services, since its secrets are needed while
      // services are still being registered.
      var secretManager = CreateSecretConfigurationManager( builder.Configuration, instanceName );
      builder.Host.UseSerilog( ( context, services, configuration ) => configuration
                  .ReadFrom.Configuration( context.Configuration )
                  .ReadFrom.Services( services )
                  .MinimumLevel.ControlledBy( appState.LoggingLevelSwitch )
                  .Enrich.FromLogContext() )
                .ConfigureServices( services => services.AddSingleton( appState ) );

      // Set up authorization, default policy etc'
      builder.Services.AddAuthorization( options =>
      {
         // By default, all incoming requests will be authorized according to the default policy
         options.FallbackPolicy = new AuthorizationPolicyBuilder( Array.Empty<string>() )
            .RequireAuthenticatedUser()
            .Build();

         #region Set up application specific policies
         // Each App policy holds one ModuleRequirement naming a module. ModuleRequirementHandler,
         // registered further down, decides whether the user passes it.
         options.AddPolicy( "AppOverview", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.Overview ) ) );

         options.AddPolicy( "AppValidation", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.Validation ) ) );

         options.AddPolicy( "AppZoneSelection", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.ZoneSelection ) ) );

         options.AddPolicy( "AppReporting", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.Reporting ) ) );

         options.AddPolicy( "AppReportingCustom", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.ReportingCustom ) ) );

         options.AddPolicy( "AppInventory", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.Inventory ) ) );

         // Unlike the module policies, this one also adds an authenticated-user requirement. Its
         // own requirement is evaluated by SelectionListModuleHandler, registered below.
         options.AddPolicy( "AppSelectionListValidation", policy =>
         {
            policy
               .RequireAuthenticatedUser()
               .Requirements.Add( new Brateria.Enterprise.Portal.Services.SelectionList.SelectionListModuleRequirement() );
         } );

         options.AddPolicy( "AppAdmin", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.Administration ) ) );

         options.AddPolicy( "AppMonitor", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.Monitor ) ) );

         options.AddPolicy( "AppImportBatch", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.ImportBatch ) ) );

         options.AddPolicy( "AppDocReview", policy =>
            policy.Requirements.Add( new ModuleRequirement( Modules.DocReview ) ) );

         // Checked by GlobalAdminRequirementHandler, registered below.
         options.AddPolicy( "ClaimGlobalAdmin", policy =>
            policy.Requirements.Add( new GlobalAdminRequirement() ) );

         // A policy succeeds only when every requirement succeeds, so the monitor log needs both
         // the MonitorLog module and global administrator rights.
         options.AddPolicy( "AppMonitorLog", policy =>
         {
            policy.Requirements.Add( new ModuleRequirement( Modules.MonitorLog ) );
            policy.Requirements.Add( new GlobalAdminRequirement() );
         } );
         #endregion
      } );

      // Pages are looked up under /src/Pages instead of /Pages, so the /_Host page used by the
      // fallback route below is resolved from there.
      builder.Services.AddRazorPages( options => options.RootDirectory = "/src/Pages" );
      // Only the database check carries the "ready" tag. The readiness endpoint runs it, while the
      // liveness endpoint runs no checks at all.
      var healthChecks = builder.Services.AddHealthChecks();
      healthChecks.AddCheck<DatabaseHealthCheck>( "database", tags: new[] { "ready" } );
      builder.Services.AddBrateriaRateLimiting( builder.Configuration );

      // Detailed circuit errors send exception details to the browser, so the hardening options
      // decide the flag.
      builder.Services.AddServerSideBlazor().AddMicrosoftIdentityConsentHandler().AddCircuitOptions(o =>
      {
         o.DetailedErrors = portalHardening.DetailedErrors;
      });
      builder.Services.Configure<IISServerOptions>( options =>
      {
         // 104,857,600 bytes is 100 × 1024 × 1024. The limit applies to request bodies when hosted
         // in IIS.
         options.MaxRequestBodySize = 104857600; //100MB
      } );

      builder.Services.Configure<HubOptions>( options =>
      {
         // Caps a single message received over the Blazor hub at 102,400,000 bytes, far above
         // SignalR's 32 KB default.
         options.MaximumReceiveMessageSize = 102400000;//100MB
      } );

      // The catalog is one shared instance. The selection and the context factory are scoped, and
      // in Blazor Server a scope is a circuit, so each circuit gets its own
      // InventoryRepositorySelection.
      builder.Services.AddSingleton<IInventoryRepositoryCatalog, InventoryRepositoryCatalog>();
      builder.Services.AddScoped<InventoryRepositorySelection>();
      builder.Services.AddScoped<IInventoryRepositoryContextFactory, InventoryRepositoryContextFactory>();

      // Download settings
      var downloadMaxSize = builder.Configuration.GetValue<int>( "DownloadProperties:DownloadMaxSize" );
      // GetValue<int> yields 0 when a key is missing. The values are stored in static globals once
      // at startup.
      var downloadPartSize = builder.Configuration.GetValue<int>( "DownloadProperties:DownloadPartSize" );
      GlobalApp.DownloadMaxSize = downloadMaxSize;
      GlobalApp.DownloadPartSize = downloadPartSize;
      // False when the key is missing.
      GlobalApp.EnableJwtViews = builder.Configuration.GetValue<bool>( "EnableJwtViews" );


      // With inbound mapping off, JWT claims keep their short names such as "sub" or "roles"
      // instead of being renamed to the long ClaimTypes URIs. The static default is set before the
      // app is built, and so before any token handler runs.
      System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler.DefaultMapInboundClaims = false;

      // Authentication
      var authConfig = builder.Configuration.GetSection( "Authentication" ).Get<Brateria.Enterprise.Portal.AuthenticationOptions.AuthenticationOptions>();
      // Wraps the secret manager; the Azure AD and OAuth credentials below are read from it.
      var secureAuthConfig = new PortalAuthenticationConfiguration( secretManager );
      // Runs before the credential overrides below, so it sees authConfig as bound from
      // configuration.
      PortalAppSettingsValidator.ValidateOrThrow(
         builder.Configuration,
         builder.Environment,
         secretManager,
         authConfig );

      // The client ID from the secret store replaces the configured one only when it is non-empty.
      // The client secret is always replaced, so ValidateRequiredPortalSettings below stops
      // startup if the store gives an empty secret.
      if( authConfig.AuthenticationType == AuthenticationTypes.AzureAd && authConfig.AzureAd != null )
      {
         // Use configured client ID, but override secret from credential store
         var configuredClientId = secureAuthConfig.AzureAdClientId;
         if( !string.IsNullOrEmpty( configuredClientId ) )
         {
            authConfig.AzureAd.ClientId = configuredClientId;
         }
         authConfig.AzureAd.ClientSecret = secureAuthConfig.AzureAdClientSecret;
      }
      // The same override for the OAuth provider. Nothing in this method later requires these
      // values to be set.
      if( authConfig.AuthenticationType == AuthenticationTypes.OAuth && authConfig.OAuthProvider != null )
      {
         var configuredClientId = secureAuthConfig.OAuthClientId;
         if( !string.IsNullOrEmpty( configuredClientId ) )
         {
            authConfig.OAuthProvider.ClientId = configuredClientId;
         }
         authConfig.OAuthProvider.ClientSecret = secureAuthConfig.OAuthClientSecret;
      }

      // A missing key yields an empty string, which still overwrites any DossierManager:ApiKey in
      // configuration. Services reading configuration later see the secret manager's value.
      var dossierManagerApiKey = secretManager.GetSecret( "DossierManager:ApiKey", "" );
      builder.Configuration["DossierManager:ApiKey"] = dossierManagerApiKey;

      // After the build, the pipeline switch reads this static value to decide on SAML middleware,
      // so it must be set here.
      GlobalApp.SetAuthenticationType( authConfig.AuthenticationType );
      // Checked after the overrides. For Azure AD, the client ID and secret must therefore be
      // present once the secret store has been applied.
      ValidateRequiredPortalSettings( authConfig );

      // Set global connection string
      var brateriaConnectionString = builder.Configuration.GetConnectionString( "Brateria" );
      // A singleton factory lets singleton and hosted services create contexts. Each created
      // context belongs to the caller, who must dispose it.
      builder.Services.AddDbContextFactory<SqlDbContext>( options =>
         options.UseSqlServer( brateriaConnectionString ), ServiceLifetime.Singleton );

      // Split on single spaces: "User.Read Files.Read" gives two scopes, a double space adds an
      // empty entry, and a missing key leaves null.
      var scopes =
         builder.Configuration
            .GetValue<string>( "DownstreamApi:Scopes" )?
            .Split( ' ' );

      // Only the matching case registers an authentication scheme. A type not listed here
      // registers none.
      switch( authConfig.AuthenticationType )
      {
         case AuthenticationTypes.AzureAd:
         {
            // Binding the section first and setting ClientId and ClientSecret afterwards lets the
            // secret-store values win over the bound ones.
            builder.Services
                   .AddAuthentication( OpenIdConnectDefaults.AuthenticationScheme )
                   .AddMicrosoftIdentityWebApp( options =>
                   {
                      builder.Configuration.Bind( "Authentication:AzureAd", options );
                      options.ClientId = authConfig.AzureAd!.ClientId;
                      options.ClientSecret = authConfig.AzureAd.ClientSecret;
                   } ).EnableTokenAcquisitionToCallDownstreamApi( scopes! )
                   .AddMicrosoftGraph( builder.Configuration.GetSection( "DownstreamApi" ) )
                   .AddInMemoryTokenCaches();

            // Registered after AddMicrosoftIdentityWebApp, so this delegate runs after that
            // configuration and captures the token-validated handler it set.
            builder.Services.Configure<OpenIdConnectOptions>( OpenIdConnectDefaults.AuthenticationScheme, options =>
            {
               var existingOnTokenValidatedHandler = options.Events.OnTokenValidated;

               // The earlier handler runs first, then the principal is enriched with portal
               // claims. Any exception is logged and rethrown, so the sign-in fails rather than
               // continuing without those claims.
               options.Events.OnTokenValidated = async context =>
               {
                  try
                  {
                     await existingOnTokenValidatedHandler( context );

                     await PortalClaimsEnricher.EnrichAsync( context.HttpContext, context.Principal );
                  }
                  catch( Exception e )
                  {
                     Log.Error( e, "Error on user login" );
                     throw;
                  }
               };
            } );
            break;
         }
         case AuthenticationTypes.Windows:
         {
            // When Enable is not true, nothing is registered for Windows: no scheme, no claims
            // transformation and no Graph client.
            if( authConfig.Windows?.Enable == true )
            {
               // The development scheme needs both a Development environment and the
               // DevelopmentBypass flag. In every other case Negotiate (Kerberos or NTLM) is used.
               if( builder.Environment.IsDevelopment()
                 && builder.Configuration.GetValue( "Authentication:Windows:DevelopmentBypass", false ) )
               {
                  builder.Services.AddAuthentication( "DevelopmentWindows" )
                     .AddScheme<AuthenticationSchemeOptions, LegacyDevelopmentAuthenticationHandler>(
                        "DevelopmentWindows",
                        _ => { } );
               }
               else
               {
                  builder.Services.AddAuthentication( NegotiateDefaults.AuthenticationScheme ).AddNegotiate();
               }

               builder.Services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

               // ASP.NET Core applies IClaimsTransformation after each successful authentication,
               // so ClaimsTransformer can add the portal's claims for Windows users.
               builder.Services.AddTransient<IClaimsTransformation, ClaimsTransformer>();

               // Lets components that take a GraphServiceClient be created without Azure AD; the
               // client is built on a DummyAuthenticationProvider.
               builder.Services.AddScoped<GraphServiceClient>( sp =>
               {
                  var authenticationProvider = new DummyAuthenticationProvider();
                  return new GraphServiceClient( authenticationProvider );
               } );
            }

            break;
         }
         case AuthenticationTypes.Saml2:
         {
            // SAML is configured only when IdP metadata is given; otherwise this case registers
            // nothing.
            if( authConfig.Saml2 != null && !string.IsNullOrWhiteSpace( authConfig.Saml2.IdPMetadata ) )
            {
               builder.Services.Configure<Saml2Configuration>( builder.Configuration.GetSection( "Authentication:Saml2" ) );
               // This delegate runs when the Saml2Configuration options are first requested, not
               // here, after the section binding above. Metadata loading and its exceptions
               // therefore happen at that point.
               builder.Services.AddOptions<Saml2Configuration>()
                  .Configure<IHttpClientFactory>( ( saml2Config, httpClientFactory ) =>
                  {

                     // A configured signing certificate file is mapped through
                     // MapToPhysicalFilePath and loaded with its password.
                     if( !string.IsNullOrWhiteSpace( authConfig.Saml2.SigningCertificateFile ) )
                     {
                        saml2Config.SigningCertificate = CertificateUtil.Load( builder.Environment.MapToPhysicalFilePath( authConfig.Saml2.SigningCertificateFile ),
                           authConfig.Saml2.SigningCertificatePassword );
                     }

                     // The portal's own issuer is accepted as an audience in incoming assertions.
                     saml2Config.AllowedAudienceUris.Add( saml2Config.Issuer );

                     var entityDescriptor = new EntityDescriptor();
                     string metadataUrl = authConfig.Saml2.IdPMetadata;

                     // Any value containing "http", in any letter case, is fetched as a URL
                     // through IHttpClientFactory. Anything else, such as "idp-metadata.xml", is
                     // read as a file path.
                     if( metadataUrl.ToLower().Contains( "http" ) )
                     {
                        entityDescriptor.ReadIdPSsoDescriptorFromUrlAsync( httpClientFactory,
                                new Uri( authConfig.Saml2.IdPMetadata ), null, authConfig.Saml2.IdPMetadata )
                           .GetAwaiter().GetResult();
                     }
                     else
                     {
                        entityDescriptor.ReadIdPSsoDescriptorFromFile( authConfig.Saml2.IdPMetadata );
                     }

                     // Metadata without an IdP SSO descriptor fails with the exception below.
                     // Otherwise the IdP's entity ID becomes the allowed issuer, the first listed
                     // single sign-on service is the destination, and the IdP's signing
                     // certificates are added for signature validation.
                     if( entityDescriptor.IdPSsoDescriptor != null )
                     {
                        saml2Config.AllowedIssuer = entityDescriptor.EntityId;
                        saml2Config.SingleSignOnDestination = entityDescriptor.IdPSsoDescriptor.SingleSignOnServices.First().Location;
                        saml2Config.SignatureValidationCertificates.AddRange( entityDescriptor.IdPSsoDescriptor.SigningCertificates );

                        // AuthnRequests are signed only when a local signing certificate file was
                        // configured.
                        if( !string.IsNullOrWhiteSpace( authConfig.Saml2.SigningCertificateFile ) )
                        {
                           saml2Config.SignAuthnRequest = true;
                        }
                     }
                     else
                     {
                        throw new Exception( "IdPSsoDescriptor not loaded from metadata." );
                     }
                  } );

               // Registers the library's services; the matching UseSaml2 middleware is added in
               // the pipeline below.
               builder.Services.AddSaml2();
               builder.Services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

               builder.Services.AddTransient<IClaimsTransformation, ClaimsTransformer>();

               // Add in this place to prevent Startup error messages on ASP.NET DI
               builder.Services.AddScoped<GraphServiceClient>( sp =>
               {
                  var authenticationProvider = new DummyAuthenticationProvider();
                  return new GraphServiceClient( authenticationProvider );
               } );
            }

            break;
         }
         case AuthenticationTypes.OAuth:
         {
            if( authConfig.OAuthProvider != null )
            {
               // Outside Development, an OIDC provider must load its metadata over HTTPS. A false
               // setting stops startup with this exception.
               if( !builder.Environment.IsDevelopment()
                  && authConfig.OAuthProvider.Protocol == OAuthProtocol.Oidc
                  && !authConfig.OAuthProvider.RequireHttpsMetadata )
               {
                  throw new InvalidOperationException( "Authentication:OAuthProvider:RequireHttpsMetadata cannot be false outside Development." );
               }

               // The generic scheme is registered with the provider settings and the secure
               // configuration that wraps the secret manager.
               builder.Services.AddGenericOAuthAuthentication( authConfig.OAuthProvider, secureAuthConfig );
            }

            // Registered even when no OAuth provider is configured.
            builder.Services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

            break;
         }
         case AuthenticationTypes.Database:
         {
            // The portal's own sign-in: /Login checks the user against the main database and
            // keeps the user in a cookie; the permission claims come from SecurityService as for
            // the other types.
            builder.Services.AddAuthentication( CookieAuthenticationDefaults.AuthenticationScheme )
               .AddCookie( options =>
               {
                  // An unauthenticated request is redirected to /Login with the original address
                  // under redirectUri instead of ReturnUrl, for example
                  // /Login?redirectUri=%2FReports.
                  options.LoginPath = "/Login";
                  options.LogoutPath = "/Logout";
                  options.ReturnUrlParameter = "redirectUri";
               } );

            builder.Services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

            builder.Services.AddTransient<IClaimsTransformation, ClaimsTransformer>();

            break;
         }
      }

      // AddMicrosoftIdentityUI adds the account controller from Microsoft.Identity.Web.UI, reached
      // through MapControllers below.
      builder.Services.AddControllersWithViews().AddMicrosoftIdentityUI();
      // Registers IHttpClientFactory, which the SAML options delegate above takes as a dependency.
      builder.Services.AddHttpClient();

      // Add services for DI:
      builder.Services.AddTransient<SecurityService>();

      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.ISelectionListIdentitySource,
                                    Brateria.Enterprise.Portal.Services.SelectionList.SelectionListIdentitySource>();
      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListAccessService>();
      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListInventoryAdminService>();
      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.InventoryAccessLabelService>();
      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListOverviewService>();
      // Runs in the background for the lifetime of the host.
      builder.Services.AddHostedService<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListProjectionWorker>();
      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListLeaseService>();
      builder.Services.Configure<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListViewerCacheOptions>(
          builder.Configuration.GetSection("SelectionListViewerCache"));
      builder.Services.AddSingleton<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListPageCache>(sp =>
      {
         var o = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListViewerCacheOptions>>().Value;
         var env = sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>();
         // The cache root is made absolute and refused when it equals wwwroot or lies inside it,
         // where UseStaticFiles would serve it. With WebRootPath C:\app\wwwroot,
         // C:\app\wwwroot\cache throws, while C:\app\wwwroot-cache passes because a separator must
         // follow. The check runs when the singleton is first resolved.
         var root = System.IO.Path.GetFullPath(o.RootPath);
         if (root.Equals(env.WebRootPath, StringComparison.OrdinalIgnoreCase)
             || root.StartsWith(env.WebRootPath + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SelectionListViewerCache must be outside wwwroot.");
         return new Brateria.Enterprise.Portal.Services.SelectionList.SelectionListPageCache(root,
             sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListPageCache>>());
      });
      // Hosted next to the page cache singleton above.
      builder.Services.AddHostedService<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListPageCacheSweeper>();
      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListDocumentService>();
      builder.Services.AddTransient<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListConfirmationService>();
      builder.Services.AddScoped<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListSession>();
      // The session is scoped, one per circuit, and this registration resolves that same instance
      // as a CircuitHandler. It therefore receives the circuit's open, connection and close
      // events.
      builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler>(sp => sp.GetRequiredService<Brateria.Enterprise.Portal.Services.SelectionList.SelectionListSession>());

      // Evaluates the requirement of the AppSelectionListValidation policy.
      builder.Services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler,
                                    Brateria.Enterprise.Portal.Services.SelectionList.SelectionListModuleHandler>();
      builder.Services.AddTransient<UploadBatchService>();
      builder.Services.AddTransient<ProjectManager>();
      builder.Services.AddTransient<IProcessQueryService, ProcessQueryService>();
      builder.Services.AddTransient<IProcessStateService, ProcessStateService>();
      builder.Services.AddTransient<IProcessStepLogService, ProcessStepLogService>();
      builder.Services.AddTransient<IBatchLoadService, BatchLoadService>();
      builder.Services.AddTransient<IMonitorService, MonitorService>();
      builder.Services.AddTransient<ReportingService>();
      builder.Services.AddScoped<IReportCatalogService, ReportCatalogService>();
      builder.Services.AddScoped<IReportConnectionStringProvider, ReportConnectionStringProvider>();
      builder.Services.AddScoped<IReportExecutionService, ReportExecutionService>();
      builder.Services.AddTransient<IInventoryService, InventoryService>();
      builder.Services.Configure<Brateria.Enterprise.Repository.Workflows.InventoryQueryOptions>(
          builder.Configuration.GetSection("InventoryQuery"));
      builder.Services.AddTransient<InventoryQueryCoordinator>();
      builder.Services.AddScoped<InventoryQuerySession>();
      // The same per-circuit pattern: the scoped InventoryQuerySession is also the circuit's
      // handler.
      builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler>(sp =>
          sp.GetRequiredService<InventoryQuerySession>());
      builder.Services.AddHostedService<InventoryQueryMaintenance>();
      // A singleton, so every circuit and request shares the same ticket store.
      builder.Services.AddSingleton<InventoryQueryExportTickets>();
      builder.Services.AddTransient<IInventoryExportAccess, InventoryExportAccess>();
      builder.Services.AddTransient<IInventoryCsvWriter, InventoryCsvWriter>();
      // All registered authorization handlers are asked for each requirement; each acts only on
      // the requirement types it handles.
      builder.Services.AddSingleton<IAuthorizationHandler, ModuleRequirementHandler>();
      builder.Services.AddSingleton<IAuthorizationHandler, GeneralClaimRequirementHandler>();
      builder.Services.AddSingleton<IAuthorizationHandler, GlobalAdminRequirementHandler>();
      builder.Services.AddScoped<SpinnerService>();
      builder.Services.AddScoped<LocalStorage>();
      builder.Services.AddScoped<ZipHandlingService>();
      builder.Services.AddScoped<IUserSettingsService, UserSettingsService>();
      builder.Services.AddHostedService<MonitorLogHostedService>();
      // A singleton, so the hosted service and any consumer resolve the one worker instance.
      builder.Services.AddSingleton<IMonitorLogWorker, MonitorLogWorker>();
      builder.Services.AddSingleton<RefreshDisplayService>();

      // Registers the UI components with the HTML provider, next to the Telerik components.
      builder.Services.AddEvviviaUi<HtmlUiProvider>();
      builder.Services.AddTelerikBlazor();

      // Add Sample data localizer to provide localized strings (resx) inside the grid. 
      builder.Services.AddSingleton( typeof( Telerik.Blazor.Services.ITelerikStringLocalizer ), typeof( SampleResxLocalizer ) );

      builder.Services.AddScoped<ToastService>();
      // The layout's toast host shows the toasts of the same ToastService the pages send to.
      builder.Services.AddScoped<Brateria.Components.Services.IEvviviaToastService>( sp => sp.GetRequiredService<ToastService>() );

      builder.Services.AddBlazorModal();

      // Resource files are looked up under the Resources folder.
      builder.Services.AddLocalization( options =>
       {
          options.ResourcesPath = "Resources";
       } );

      // Four cultures are supported, for both formatting and UI strings.
      var supportedCultures = new List<System.Globalization.CultureInfo>
      {
            new System.Globalization.CultureInfo( "en" ),
            new System.Globalization.CultureInfo( "nl" ),
            new System.Globalization.CultureInfo( "fr" ),
            new System.Globalization.CultureInfo( "de" )
      };

      // Only the query string and cookie providers are listed, which replaces the default list
      // that also reads Accept-Language, so the browser's language is ignored. "?culture=fr"
      // selects French, while an unsupported value such as "es" falls back to the default nl.
      builder.Services.Configure<RequestLocalizationOptions>( options =>
       {
          options.DefaultRequestCulture = new RequestCulture( "nl" );
          options.SupportedCultures = supportedCultures;
          options.SupportedUICultures = supportedCultures;
          options.RequestCultureProviders = new List<IRequestCultureProvider>
            {
                new QueryStringRequestCultureProvider(),
                new CookieRequestCultureProvider()
            };
       } );

      // These options replace the defaults used by UseHsts below: preload, subdomains and a
      // max-age of 365 days (31,536,000 seconds).
      builder.Services.AddHsts( options =>
      {
         options.Preload = true;
         options.IncludeSubDomains = true;
         options.MaxAge = TimeSpan.FromDays( 365 );
      } );

      // After Build no more services can be registered; the rest of the method configures the
      // request pipeline, whose order matters.
      var app = builder.Build();

      // These pipeline assignments require the "using Microsoft.AspNetCore.Builder;" above:

      if( portalHardening.SecurityHeadersEnabled )
      {
         // Added first, so the headers reach every later response, including error pages.
         app.UseSecurityHeaders( PortalSecurityHeaders.CreatePolicy() );
      }

      // Runs before routing and the endpoints, so the culture is set for all of them.
      app.UseRequestLocalization( app.Services.GetService<Microsoft.Extensions.Options.IOptions<RequestLocalizationOptions>>()!.Value );

      if( !app.Environment.IsDevelopment() )
      {
         // Outside Development, errors re-execute /Error. In Development, WebApplication shows the
         // developer exception page instead.
         app.UseExceptionHandler( "/Error" );
         // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
         app.UseHsts();
      }

      app.UseHttpsRedirection();
      // Static files come before authentication and authorization, so they are served without
      // sign-in despite the fallback policy.
      app.UseStaticFiles();

      app.UseRouting();

      // Only SAML needs extra middleware, and it is placed before UseAuthentication.
      switch( GlobalApp.AuthenticationType )
      {
         case AuthenticationTypes.AzureAd:
            break;
         case AuthenticationTypes.Windows:
            break;
         case AuthenticationTypes.Saml2:
         {
            app.UseSaml2();
            break;
         }
         case AuthenticationTypes.OAuth:
            break;

         case AuthenticationTypes.Database:
            break;
      }

      app.UseAuthentication();
      // Placed after authentication, so a limiter keyed on the user sees the signed-in principal.
      if( rateLimitingEnabled )
      {
         app.UseRateLimiter();
      }
      app.UseAuthorization();

      // Request logging and the user-name middleware run after authorization, once the user is
      // known.
      app.UseSerilogRequestLogging();
      app.UseMiddleware<LogUserNameMiddleware>();

      // A predicate of false runs no checks, so liveness reports healthy whenever the app answers.
      // AllowAnonymous exempts both probes from the fallback policy.
      app.MapHealthChecks( "/healthz/live", new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions
      {
         Predicate = _ => false
      } ).AllowAnonymous().DisableRateLimiting();
      app.MapHealthChecks( "/healthz/ready", new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions
      {
         Predicate = r => r.Tags.Contains( "ready" )
      } ).AllowAnonymous().DisableRateLimiting();
      app.MapControllers();
      // The named policy takes effect only when UseRateLimiter was added above; otherwise the
      // metadata is ignored.
      app.MapBlazorHub().RequireRateLimiting( "RealtimeConnect" );
      // Any unmatched route renders _Host, which the fallback policy keeps behind sign-in.
      app.MapFallbackToPage( "/_Host" );

      // Set after the build and before Run, so it is in place before requests are handled.
      GlobalApp.ExecutingAssembly = ExecutingAssembly.Portal;

      // Set LicenseKey
      var asposePdfLicense = new Aspose.Pdf.License();
      // Each Aspose product has its own License object, so the same file is applied to all three.
      asposePdfLicense.SetLicense( "Aspose.Total.NET.lic" );

      var asposeCellsLicense = new Aspose.Cells.License();
      asposeCellsLicense.SetLicense( "Aspose.Total.NET.lic" );

      var asposeImagingLicense = new Aspose.Imaging.License();
      asposeImagingLicense.SetLicense( "Aspose.Total.NET.lic" );

      // Load projects or something
      var projectManager = app.Services.GetRequiredService<ProjectManager>();

      // ProjectManager is resolved from the root provider. A failed load is only logged, and the
      // portal still starts.
      try
      {
         await projectManager.LoadProjectCollections();
      }
      catch( Exception exception )
      {
         Log.Error( exception, "Error loading initial ProjectsCollection" );
      }

      // Blocks until the host shuts down.
      app.Run();
   }

   /// <summary>
   /// Builds a generic host with the portal's configuration sources, secret provider and
   /// authentication configuration, but no web pipeline. It then hands the arguments, the host and
   /// the key list to the shared secrets tool. The temporary build inside the configuration step
   /// only reads InstanceName, which names the secret provider.
   /// </summary>
   internal static async Task HandleSecretsCommand( string[] args )
   {
      var host = Host.CreateDefaultBuilder()
          .ConfigureAppConfiguration( ( context, config ) =>
          {
             config.Sources.Clear();
             config.AddJsonFile( "appsettings.json" )
                   .AddJsonFile( $"appsettings.{context.HostingEnvironment.EnvironmentName}.json", optional: true )
                   .AddEnvironmentVariables();

             var configForProvider = config.Build();
             var instanceName = configForProvider["InstanceName"] ?? "Brateria.Enterprise.Portal";
             config.AddBrateriaSecretProvider( instanceName, context.HostingEnvironment );
          } )
          .ConfigureServices( ( context, services ) =>
          {
             var instanceName = context.Configuration["InstanceName"] ?? "Brateria.Enterprise.Portal";
             services.AddPortalAuthenticationConfiguration( context.Configuration, instanceName );
          } )
          .Build();

      // Passed to the tool as the secret names it knows for the Portal.
      var knownKeys = new[]
      {
          "Authentication:AzureAd:ClientSecret",
          "Authentication:AzureAd:ClientId",
          "Authentication:OAuthProvider:ClientSecret",
          "Authentication:OAuthProvider:ClientId",
          "Authentication:Saml2:SigningCertificatePassword",
          "DossierManager:ApiKey"
      };

      await SecretsManagementTool.HandleSecretsCommand( args, host, "Portal", knownKeys );
   }

   /// <summary>
   /// On Windows, secrets come from Windows Credential Manager under the given prefix; on other
   /// systems a NoOpSecretStore is used.
   /// </summary>
   internal static SecretConfigurationManager CreateSecretConfigurationManager( IConfiguration configuration, string? applicationPrefix )
   {
      ISecretStore primaryStore =
         OperatingSystem.IsWindows()
            ? new WindowsCredentialManagerStore( applicationPrefix )
            : new NoOpSecretStore();

      return new SecretConfigurationManager( configuration, primaryStore, applicationPrefix );
   }

   /// <summary>
   /// Only Azure AD is checked; other authentication types pass through untouched. The first
   /// missing value of the four throws.
   /// </summary>
   internal static void ValidateRequiredPortalSettings( Brateria.Enterprise.Portal.AuthenticationOptions.AuthenticationOptions authConfig )
   {
      if( authConfig.AuthenticationType is AuthenticationTypes.AzureAd )
      {
         if( authConfig.AzureAd is null )
         {
            throw new InvalidOperationException( "Authentication:AzureAd section is required when AuthenticationType is AzureAd." );
         }

         RequireConfigured( authConfig.AzureAd.Instance, "Authentication:AzureAd:Instance" );
         RequireConfigured( authConfig.AzureAd.TenantId, "Authentication:AzureAd:TenantId" );
         RequireConfigured( authConfig.AzureAd.ClientId, "Authentication:AzureAd:ClientId" );
         RequireConfigured( authConfig.AzureAd.ClientSecret, "Authentication:AzureAd:ClientSecret" );
      }
   }

   /// <summary>
   /// For example, "Authentication:AzureAd:TenantId" with a value of "  " throws
   /// "Authentication:AzureAd:TenantId is required.", since whitespace counts as missing.
   /// </summary>
   internal static void RequireConfigured( string? value, string key )
   {
      if( string.IsNullOrWhiteSpace( value ) )
      {
         throw new InvalidOperationException( $"{key} is required." );
      }
   }
}
