/*
 * Turns an authenticated ClaimsPrincipal into a ClaimsGroup that holds the application's own user
 * record, the role claims granted to that user, and the groups and workflow permissions derived
 * from them. Depending on Global.AuthenticationType, it reads the user id, login name, email and
 * tenant from the principal or from configuration, then looks the user up by external id and
 * tenant and creates the record on first login. For an unlocked user it gathers role claims from
 * the user's own roles and from every known, unlocked group named in the principal's group claims.
 * When tenant security is enforced for a non-global-admin, the collected permissions are filtered
 * afterwards to the user's tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;
using Serilog;
using Brateria.Enterprise.Common.Structures;
using ApplicationDbContext = Brateria.Enterprise.Structures.DbContexts.SqlDbContext;

namespace Brateria.Enterprise.Portal.Services
{
    public partial class SecurityService
    {
        /// <summary>
        /// Shares its whole result with GenerateClaimsGroup; it adds no work of its own.
        /// </summary>
        public Task<ClaimsGroup> LoadClaims(ClaimsPrincipal cp) => GenerateClaimsGroup(cp);

        /// <summary>
        /// Each step uses one database context that is disposed before the group is returned. Any
        /// missing required claim or setting throws, so no partial group is returned. A locked user
        /// still gets a ClaimsGroup, but with an empty claim list and no groups.
        /// </summary>
        public async Task<ClaimsGroup> GenerateClaimsGroup(ClaimsPrincipal cp)
        {
            List<Claim> claims = new List<Claim>();
            List<Claim> groupClaims = new List<Claim>();

            ClaimsGroup claimsGroup = new ClaimsGroup();

            string id = null;

            string loginName = null, email = null;
            // The tenant starts as the empty-Guid text. SAML and OAuth compare against this exact
            // text to decide whether to apply their configured default tenant.
            string tenantId = Guid.Empty.ToString();

            if (this._appSettings.ShowLoginUserClaims)
            {
                // Every claim is logged as "type --- value type --- value", so this is only
                // written when the setting is on.
                Log.Information("User claims [" + cp.Identity.Name + "]: {claims}", cp.Claims.Select(p => $"{ p.Type } --- { p.ValueType } --- { p.Value }").ToList());
            }

            // Only the Azure AD branch sets this, so users created through any other scheme are
            // stored with a null TenantIntId.
            int? tenantIntId = null;

            using (ApplicationDbContext context = this._factory.CreateDbContext())
            {
                #region Azure Active Directory Authentication
                if (Global.AuthenticationType == AuthenticationTypes.AzureAd)
                {
                    // The short "tid" claim and the long schema form are both accepted. Whichever
                    // comes first in the principal's claims wins.
                    tenantId = cp.Claims.FirstOrDefault(x => x.Type == "tid" || x.Type == "http://schemas.microsoft.com/identity/claims/tenantid")?.Value;
                    if (String.IsNullOrWhiteSpace(tenantId)) throw new Exception("Failed to log in user: tid not set");

                    id = cp.FindFirst("oid")?.Value ?? cp.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier").Value;
                    loginName = cp.FindFirstValue("preferred_username");
                    if (String.IsNullOrWhiteSpace(loginName))
                    {
                        loginName = cp.Identities.First().Name;
                    }
                    email = cp.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress");
                    if (String.IsNullOrWhiteSpace(email))
                    {
                        email = cp.Identities.First().Name;
                    }

                    // The tenant must already be a row in Tenants; unknown tenants are refused.
                    // The message includes the caller's "ipaddr" claim when present.
                    Tenants tenant = await context.Tenants.Where(p => p.TenantId == tenantId).FirstOrDefaultAsync();
                    if (tenant?.Id == null) throw new Exception($"Failed to log in user {loginName} ({cp.FindFirstValue("ipaddr") ?? ""}). Tenant {tenantId} is not part of the allowed tenants collection");

                    tenantIntId = tenant.Id;

                    // Azure AD group claims are taken as they are, one claim per group.
                    groupClaims = cp.FindAll(p => p.Type.Equals("groups")).ToList();
                }
                #endregion

                #region Windows Authentication
                // The name serves as both login name and email. The tenant stays the empty-Guid
                // text unless the development bypass supplies a tenant.
                if (Global.AuthenticationType == AuthenticationTypes.Windows)
                {
                    id = cp.FindFirst("http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid")?.Value;
                    loginName = cp.Identities.First().Name;
                    email = cp.Identities.First().Name;

                    if (this._configuration.GetValue<bool>("Authentication:Windows:DevelopmentBypass"))
                    {
                        // If the bypass is on but no tenant is configured, the ?? keeps the
                        // current tenant value.
                        tenantId = this._configuration.GetValue<String>("Authentication:Windows:DevelopmentTenantId") ?? tenantId;
                    }
                }
                #endregion

                #region SAML 2.0
                // Each required setting names the claim type to read. A blank setting and a
                // missing claim both throw, and the second error lists the claim types the
                // principal does carry.
                if (Global.AuthenticationType == AuthenticationTypes.Saml2)
                {
                    // Check required settings
                    if (String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:Saml2:UserIdentifierClaim"))) throw new Exception("Failed to log in user: Authentication:Saml2:UserIdentifierClaim not set");
                    id = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:Saml2:UserIdentifierClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:Saml2:UserIdentifierClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");

                    if (String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:Saml2:UserNameClaim"))) throw new Exception("Failed to log in user: Authentication:Saml2:UserNameClaim not set");
                    loginName = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:Saml2:UserNameClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:Saml2:UserNameClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");

                    if (String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:Saml2:UserEmailClaim"))) throw new Exception("Failed to login user: Authentication:Saml2:UserEmailClaim not set");
                    email = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:Saml2:UserEmailClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:Saml2:UserEmailClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");

                    // Optional settings
                    if (!String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:Saml2:TenantIdClaim"))) tenantId = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:Saml2:TenantIdClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:Saml2:TenantIdClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");
                    if (!String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:Saml2:TenantIdDefault")))
                    {
                        // The default is applied only when the tenant is blank or still the
                        // starting value. A tenant read from TenantIdClaim is therefore kept.
                        if (String.IsNullOrWhiteSpace(tenantId) || tenantId.Equals(Guid.Empty.ToString()))
                        {
                            tenantId = this._configuration.GetValue<String>("Authentication:Saml2:TenantIdDefault");
                        }
                    }

                    if (!String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:Saml2:UserGroupsClaim")))
                    {
                        // A missing or unparsable setting counts as false. A missing separator
                        // falls back to ";".
                        bool singleStringGroups = this._configuration.GetValue<bool?>("Authentication:Saml2:SingleStringGroups") ?? false;
                        string groupSeparator = this._configuration?.GetValue<String>("Authentication:Saml2:GroupSeparator") ?? ";";

                        var rawGroups = cp.FindAll(this._configuration.GetValue<String>("Authentication:Saml2:UserGroupsClaim")).ToList();

                        if (singleStringGroups)
                        {
                            // Each claim may contain multiple groups separated by the separator
                            groupClaims = new List<Claim>();
                            foreach (var claim in rawGroups) 
                            {
                                // For example, with ";" a value "A;B" gives two group claims, A
                                // and B, each with the original claim type. Split keeps empty
                                // entries, so "A;;B" or a trailing ";" also yields an empty group
                                // name.
                                var groups = claim.Value.Split(groupSeparator);
                                foreach (var g in groups) 
                                {
                                    groupClaims.Add(new Claim(claim.Type, g)); 
                                }
                            }
                        }
                        else
                        {
                            // Without splitting, each claim of the configured type counts as one
                            // group.
                            groupClaims = rawGroups;
                        }
                    }
                }
                #endregion

                #region OAuth 2.0 / OIDC (generic)
                // Follows the same rules as the SAML branch for the required claims and the tenant
                // default. Groups are never split here, so each claim of the configured type is
                // one group.
                if (Global.AuthenticationType == AuthenticationTypes.OAuth)
                {
                    // Check required settings
                    if (String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserIdentifierClaim"))) throw new Exception("Failed to log in user: Authentication:OAuthProvider:UserIdentifierClaim not set");
                    id = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserIdentifierClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:OAuthProvider:UserIdentifierClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");

                    if (String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserNameClaim"))) throw new Exception("Failed to log in user: Authentication:OAuthProvider:UserNameClaim not set");
                    loginName = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserNameClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:OAuthProvider:UserNameClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");

                    if (String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserEmailClaim"))) throw new Exception("Failed to login user: Authentication:OAuthProvider:UserEmailClaim not set");
                    email = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserEmailClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:OAuthProvider:UserEmailClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");

                    // Optional settings
                    if (!String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:OAuthProvider:TenantIdClaim"))) tenantId = (cp.FindFirst(this._configuration.GetValue<String>("Authentication:OAuthProvider:TenantIdClaim"))?.Value) ?? throw new Exception($"Expected claim '{this._configuration.GetValue<String>("Authentication:OAuthProvider:TenantIdClaim")}' not found. Available claim types: {FormatAvailableClaimTypes(cp)}");
                    if (!String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:OAuthProvider:TenantIdDefault")))
                    {
                        if (String.IsNullOrWhiteSpace(tenantId) || tenantId.Equals(Guid.Empty.ToString()))
                        {
                            tenantId = this._configuration.GetValue<String>("Authentication:OAuthProvider:TenantIdDefault");
                        }
                    }
                    
                    if (!String.IsNullOrWhiteSpace(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserGroupsClaim")))
                    {
                        groupClaims = cp.FindAll(this._configuration.GetValue<String>("Authentication:OAuthProvider:UserGroupsClaim")).ToList();
                    }
                }
                #endregion

                #region Database
                // Database users carry no tenant claim, so they keep the starting tenant value.
                if (Global.AuthenticationType == AuthenticationTypes.Database)
                {
                    // The user the main database accepted at /Login; the name is also the id.
                    id = cp.Identity.Name;
                    loginName = cp.Identity.Name;
                    email = cp.FindFirstValue(ClaimTypes.Email) ?? cp.Identity.Name;
                }
                #endregion

                #region Unsuported AuthenticationTypes
                // This check runs after the branches, so an unknown scheme leaves id and names
                // null until it throws here.
                if(Global.AuthenticationType != AuthenticationTypes.AzureAd &&
                   Global.AuthenticationType != AuthenticationTypes.Windows &&
                   Global.AuthenticationType != AuthenticationTypes.Saml2 &&
                   Global.AuthenticationType != AuthenticationTypes.OAuth &&
                   Global.AuthenticationType != AuthenticationTypes.Database) 
                { 
                    throw new Exception("Unhandled Authenticationtype: " + Global.AuthenticationType.ToString()); 
                }
                #endregion

                // Users are keyed by external id together with tenant, so the same id under two
                // tenants gives two separate records. UserRoles is loaded eagerly because the role
                // loop below reads it.
                SecurityUser user = await context.SecurityUsers.Include(p => p.UserRoles).Where(p => p.UserExtId == id && p.TenantId == tenantId).FirstOrDefaultAsync();
                if (user == null)
                {
                    // A first login saves the user straight away. The new record has no roles, so
                    // its claims can come only from groups.
                    user = new SecurityUser { UserName = loginName, Email = email, UserExtId = id, TenantId = tenantId, TenantIntId = tenantIntId  };
                    context.SecurityUsers.Add(user);
                    await context.SaveChangesAsync();
                }

                // For a locked user, none of the role, group or principal-cleanup steps below run.
                if(!user.IsLocked)
                { 
                    if (user.UserRoles != null)
                    {
                        foreach (var userRole in user.UserRoles)
                        {
                            // There is one query per role. The claims are handed to ClaimsGroup
                            // for workflow handling and also copied as plain claims. The same
                            // claim granted by two roles is added twice to the list.
                            List<SecurityRoleClaim> roleClaims = context.SecurityRoleClaims.Where(p => p.Role.Id == userRole.RoleId).ToList();

                            claimsGroup.AddWorkflowClaims(roleClaims);
                            foreach (var claim in roleClaims)
                            {
                                claims.Add(new Claim(claim.ClaimType, claim.ClaimValue));
                            }
                        }
                    }

                    // groupClaims is empty unless the scheme supplied groups, so Windows and
                    // Database logins get no group roles.
                    foreach (var g in groupClaims)
                    {
                        // A group matches only by its external id within the same tenant, and only
                        // when unlocked. GroupRoles is included for the inner loop.
                        var group = context.SecurityGroups.Include(p => p.GroupRoles).Where(p => p.GroupExtId == g.Value && p.TenantId == tenantId && p.IsLocked == false).FirstOrDefault();
                        if (group != null)
                        {
                            claimsGroup.AddGroup(group.Name, group.GroupExtId);
                            foreach (var groupRole in group.GroupRoles)
                            {
                                List<SecurityRoleClaim> roleClaims = context.SecurityRoleClaims.Where(p => p.Role.Id == groupRole.RoleId).ToList();

                                claimsGroup.AddWorkflowClaims(roleClaims);
                                foreach (var claim in roleClaims)
                                {
                                    claims.Add(new Claim(claim.ClaimType, claim.ClaimValue));
                                }
                            }
                        }
                        else
                        {
                            // Group claims with no matching group are removed from the principal's
                            // primary identity. TryRemoveClaim matches the claim instance itself,
                            // so this affects claims taken directly from the principal.
                            ClaimsIdentity claimsIdentity = cp.Identity as ClaimsIdentity;
                            if (claimsIdentity != null)
                            {
                                claimsIdentity.TryRemoveClaim(g);
                            }
                        }
                    }
                }

                // Both are set even for a locked user, who gets the record with an empty claim
                // list.
                claimsGroup.User = user;
                claimsGroup.Claims = claims;

                // A missing EnforceTenantSecurity setting reads as false, so no filtering happens.
                // Global admins, as reported by HasGlobalAdmin, keep everything collected above.
                if(this._configuration.GetValue<bool>("EnforceTenantSecurity") && !claimsGroup.HasGlobalAdmin())
                {
                    //Remove all allowedWorkflows and accounts that is not part of the user tenant
                    var invalidWorkflows = context.Workflows.Where(p => claimsGroup.AllowedWorkflows.Select(p => p.Id).Contains(p.Id) && p.Tenant.TenantId != tenantId).Select(p => p.Id).ToList();
                    // Workflows are removed by id when their tenant differs from the user's
                    // tenant. The query runs first and returns the ids that RemoveAll then uses.
                    claimsGroup.AllowedWorkflows.RemoveAll(p => invalidWorkflows.Contains(p.Id));
                    var invalidAccounts = context.Accounts.Where(p => claimsGroup.AllowedAccounts.Contains(p.Id) && p.Tenant.TenantId != tenantId).Select(p => p.Id).ToList();
                    claimsGroup.AllowedAccounts.RemoveAll(p => invalidAccounts.Contains(p));

                    //Remove 'global' access to all workflows and accounts when tenant security is enabled
                    claimsGroup.AllowedWorkflows.RemoveAll(p => p.Id == -1);
                    // The -1 entries are removed separately because the tenant queries above only
                    // match ids of real rows.
                    claimsGroup.AllowedAccounts.RemoveAll(p => p == -1);
                }
            }

            // The result is returned after the context is disposed. The User it holds is an entity
            // from that context.
            return claimsGroup;
        }
    }
}
