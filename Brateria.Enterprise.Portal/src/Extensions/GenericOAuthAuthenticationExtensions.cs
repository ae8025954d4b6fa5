/*
 * Registers cookie-based sign-in backed by an external provider that speaks either plain OAuth 2
 * or OpenID Connect. AddGenericOAuthAuthentication first overlays client credentials from secure
 * configuration, then fills defaults and validates, and only then picks the challenge scheme and
 * adds the matching handler. Both handler paths sign in to the same cookie scheme, map user-info
 * fields into claims through OAuthUserInfoClaimsMapper, and finish with PortalClaimsEnricher. The
 * OAuthOptions object is changed in place and captured by reference in the handler callbacks.
 */
using Brateria.Enterprise.Portal.AuthenticationOptions;
using Brateria.Enterprise.Portal.Data.Requirements;
using Brateria.Enterprise.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;

namespace Brateria.Enterprise.Portal.Extensions;

internal static class GenericOAuthAuthenticationExtensions
{
    /// <summary>
    /// Scheme name for the plain OAuth 2 handler; the challenge scheme and AddOAuth must use the
    /// same string.
    /// </summary>
    private const string OAuth2AuthenticationScheme = "OAuth";

    public static AuthenticationBuilder AddGenericOAuthAuthentication(
        this IServiceCollection services,
        Brateria.Enterprise.Portal.AuthenticationOptions.OAuthOptions oauthOptions,
        PortalAuthenticationConfiguration secureAuthConfig)
    {
        // Secure credentials are applied before validation, so a ClientId supplied only through
        // secure configuration still passes the ClientId check.
        ApplySecureCredentials(oauthOptions, secureAuthConfig);
        OAuthOptionsValidator.ApplyDefaults(oauthOptions);
        OAuthOptionsValidator.Validate(oauthOptions);

        // Any protocol other than OAuth2 maps to the OIDC scheme here; Validate has already
        // rejected values that are neither.
        var challengeScheme = oauthOptions.Protocol == OAuthProtocol.OAuth2
            ? OAuth2AuthenticationScheme
            : OpenIdConnectDefaults.AuthenticationScheme;

        // Cookies are the default for authenticate and sign-in, and only challenges go to the
        // external provider, so each request after login is served from the cookie.
        var authenticationBuilder = services.AddAuthentication(options =>
        {
            options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            options.DefaultChallengeScheme = challengeScheme;
            options.DefaultSignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        }).AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, options =>
        {
            options.LoginPath = "/auth/login";
            options.LogoutPath = "/auth/logout";
            options.ExpireTimeSpan = TimeSpan.FromHours(8);
            options.SlidingExpiration = true;
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Lax;
            // The cookie is marked Secure and hidden from scripts, and Lax still lets it travel on
            // top-level navigations back from the provider.
            options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
        });

        if (oauthOptions.Protocol == OAuthProtocol.OAuth2)
        {
            AddOAuth2Provider(authenticationBuilder, oauthOptions);
        }
        else
        {
            AddOidcProvider(authenticationBuilder, oauthOptions);
        }

        return authenticationBuilder;
    }

    private static void AddOAuth2Provider(AuthenticationBuilder authenticationBuilder, Brateria.Enterprise.Portal.AuthenticationOptions.OAuthOptions oauthOptions)
    {
        authenticationBuilder.AddOAuth(OAuth2AuthenticationScheme, options =>
        {
            options.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            options.ClientId = oauthOptions.ClientId;
            options.ClientSecret = oauthOptions.ClientSecret ?? string.Empty;
            // The null-forgiving operators rely on Validate having required these three endpoints
            // and the callback path for OAuth2.
            options.AuthorizationEndpoint = oauthOptions.AuthorizationEndpoint!;
            options.TokenEndpoint = oauthOptions.TokenEndpoint!;
            options.UserInformationEndpoint = oauthOptions.UserInformationEndpoint!;
            options.CallbackPath = oauthOptions.CallbackPath!;
            options.SaveTokens = true;
            options.UsePkce = oauthOptions.UsePkce;

            // Clearing first means only the configured scopes are requested, not any the handler
            // adds by default.
            options.Scope.Clear();
            foreach (var scope in oauthOptions.Scopes)
            {
                options.Scope.Add(scope);
            }

            options.Events = new OAuthEvents
            {
                OnCreatingTicket = async context =>
                {
                    // The plain OAuth handler has no user-info step of its own, so this callback
                    // calls the user-info endpoint with the new access token as a bearer token.
                    using var request = new HttpRequestMessage(HttpMethod.Get, context.Options.UserInformationEndpoint);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);

                    using var response = await context.Backchannel.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        context.HttpContext.RequestAborted);

                    // A non-success status throws, which fails the sign-in instead of producing an
                    // identity without mapped claims.
                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync(context.HttpContext.RequestAborted);
                    using var payload = JsonDocument.Parse(content);

                    // Mapping runs before enrichment, so the enricher sees the provider-derived
                    // claims, since context.Identity belongs to context.Principal.
                    OAuthUserInfoClaimsMapper.MapClaims(context.Identity, oauthOptions, payload.RootElement);
                    await PortalClaimsEnricher.EnrichAsync(context.HttpContext, context.Principal);
                }
            };
        });
    }

    private static void AddOidcProvider(AuthenticationBuilder authenticationBuilder, Brateria.Enterprise.Portal.AuthenticationOptions.OAuthOptions oauthOptions)
    {
        authenticationBuilder.AddOpenIdConnect(OpenIdConnectDefaults.AuthenticationScheme, options =>
        {
            options.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            options.Authority = oauthOptions.Authority;
            options.MetadataAddress = oauthOptions.MetadataAddress;
            options.ClientId = oauthOptions.ClientId!;
            options.ClientSecret = oauthOptions.ClientSecret;
            options.ResponseType = oauthOptions.ResponseType;
            options.UsePkce = oauthOptions.UsePkce;
            options.SaveTokens = true;
            options.GetClaimsFromUserInfoEndpoint = true;
            options.CallbackPath = oauthOptions.CallbackPath!;
            options.RequireHttpsMetadata = oauthOptions.RequireHttpsMetadata;

            options.Scope.Clear();
            foreach (var scope in oauthOptions.Scopes)
            {
                options.Scope.Add(scope);
            }

            // Audience is pinned to the client id, and issuers come from discovery metadata unless
            // ValidIssuers is configured.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidAudience = options.ClientId,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true
            };

            if (oauthOptions.ValidIssuers?.Length > 0)
            {
                options.TokenValidationParameters.ValidIssuers = oauthOptions.ValidIssuers;
            }

            // An already-set handler is kept and awaited first, so this wrapper adds claim mapping
            // without replacing earlier behaviour; the ticket handler below follows the same
            // pattern.
            var existingUserInformationReceivedHandler = options.Events.OnUserInformationReceived;
            options.Events.OnUserInformationReceived = async context =>
            {
                if (existingUserInformationReceivedHandler != null)
                {
                    await existingUserInformationReceivedHandler(context);
                }

                // context.User holds the user-info JSON, and mapping is skipped if the principal
                // has no ClaimsIdentity.
                if (context.Principal?.Identity is ClaimsIdentity identity)
                {
                    OAuthUserInfoClaimsMapper.MapClaims(identity, oauthOptions, context.User.RootElement);
                }
            };

            var existingTicketReceivedHandler = options.Events.OnTicketReceived;
            options.Events.OnTicketReceived = async context =>
            {
                if (existingTicketReceivedHandler != null)
                {
                    await existingTicketReceivedHandler(context);
                }

                // Enrichment sits in OnTicketReceived so it runs after the user-info claims are
                // mapped, on the final principal.
                await PortalClaimsEnricher.EnrichAsync(context.HttpContext, context.Principal);
            };
        });
    }

    private static void ApplySecureCredentials(Brateria.Enterprise.Portal.AuthenticationOptions.OAuthOptions oauthOptions, PortalAuthenticationConfiguration secureAuthConfig)
    {
        // Each credential is read in its own try block, so failing to read one does not stop the
        // other; an InvalidOperationException or an empty value leaves the configuration-file
        // value in place.
        try
        {
            var secureClientId = secureAuthConfig.OAuthClientId;
            if (!string.IsNullOrEmpty(secureClientId))
            {
                oauthOptions.ClientId = secureClientId;
            }
        }
        catch (InvalidOperationException)
        {
            // UserSecrets not configured - use ClientId from configuration files
        }

        try
        {
            var secureClientSecret = secureAuthConfig.OAuthClientSecret;
            if (!string.IsNullOrEmpty(secureClientSecret))
            {
                oauthOptions.ClientSecret = secureClientSecret;
            }
        }
        catch (InvalidOperationException)
        {
            // UserSecrets not configured - use ClientSecret from configuration files
        }
    }
}
