/*
 * Holds a user's record, claims, group memberships and the permission lists built from role
 * claims, and answers access questions against them. AddWorkflowClaims parses semicolon-separated
 * numeric claim values into project and account lists and into per-workflow module and general
 * lists. The Has checks read those lists, where -1 stands for every id. The checks read User
 * without a null check, and those taking a nullable id return false when it is null.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace Brateria.Enterprise.Common.Structures;

public class ClaimsGroup
{
    public const string ClaimTypeWorkflows = "workflows";
    public const string ClaimTypeAccounts = "accounts";
    public const string ClaimTypeProjects = "projects";
    public const string ClaimTypeModules = "modules";
    public const string ClaimTypeGeneral = "other";
    public const string ClaimTypeGlobalAdmin = "IsGlobalAdmin";

    public SecurityUser User { get; set; }
    /// <summary>
    /// Falls back to the user name when the email is blank or whitespace.
    /// </summary>
    public string UserDisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(User.Email))
                return User.UserName;

            return User.Email;
        }
    }
    public List<Claim> Claims { get; set; }

    public bool HasTenantId(string tenantId)
    {
        return User.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase);
    }
    public bool HasAccessLabel(string label, int? workflowId)
    {
        // Checks run in order: a null workflow or a locked user denies, a blank label allows, a
        // view-all-labels claim on the workflow or on the -1 entry allows, and otherwise the label
        // must appear in the user's semicolon-separated AccessLabels, ignoring case.
        if (!workflowId.HasValue)
            return false;

        if (User.IsLocked)
            return false;

        if (string.IsNullOrWhiteSpace(label))
            return true;

        // Only the explicit A_ViewAllLabels value counts here; a -1 in AllowedGeneral does not.
        if (AllowedWorkflows.Any(p => (p.Id == -1 || p.Id == workflowId.Value) && p.AllowedGeneral.Contains((int)ClaimTypesGeneral.A_ViewAllLabels)))
            return true;

        return User.AccessLabels?.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList().Any(p => p.Equals(label, StringComparison.OrdinalIgnoreCase)) == true;
    }
    public bool IsInAccessUsersOrGroups(string accessUsers, string accessGroups)
    {
        // An item with no user or group restriction is open to everyone, locked users included,
        // since the lock check sits in the helpers.
        if (string.IsNullOrWhiteSpace(accessUsers) && string.IsNullOrWhiteSpace(accessGroups))
            return true;

        return IsInAccessUsers(accessUsers) || IsInAccessGroups(accessGroups);
    }
    private bool IsInAccessUsers(string accessUsers)
    {
        if (User.IsLocked)
            return false;

        if (string.IsNullOrWhiteSpace(accessUsers))
            return false;

        var users = accessUsers.Split(";", StringSplitOptions.RemoveEmptyEntries);

        // An entry matches either the user's external id or user name, ignoring case.
        if (users.Any(p => p.Equals(User.UserExtId, StringComparison.OrdinalIgnoreCase) || p.Equals(User.UserName, StringComparison.OrdinalIgnoreCase)))
            return true;

        return false;
    }
    private bool IsInAccessGroups(string accessGroups)
    {
        if (User.IsLocked)
            return false;

        if (string.IsNullOrWhiteSpace(accessGroups))
            return false;

        var groups = accessGroups.Split(";", StringSplitOptions.RemoveEmptyEntries);

        // Each entry may name a group by its id (Key) or by its name (Value).
        foreach (var group in Groups)
        {
            if (groups.Any(p => p.Equals(group.Key, StringComparison.OrdinalIgnoreCase) ||
                               p.Equals(group.Value, StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        return false;
    }

    public bool HasProject(int? projectId)
    {
        if (!projectId.HasValue)
            return false;

        // -1 in the list grants every project; HasAccount applies the same rule to accounts.
        return AllowedProjects.Contains(-1) || AllowedProjects.Contains(projectId.Value);
    }
    public List<int> AllowedProjects { get; set; } = [];

    public bool HasAccount(int? accountId)
    {
        if (!accountId.HasValue)
            return false;

        return AllowedAccounts.Contains(-1) || AllowedAccounts.Contains(accountId.Value);
    }

    public List<WorkflowClaims> AllowedWorkflows { get; } = [];
    public List<int> AllowedAccounts { get; } = [];

    public bool HasWorkflow(int? workflowId)
    {
        if (!workflowId.HasValue)
            return false;

        return AllowedWorkflows.Any(p => p.Id == -1 || p.Id == workflowId.Value);
    }
    public bool HasModule(Modules module, int? workflowId)
    {
        if (!workflowId.HasValue)
            return false;

        return AllowedWorkflows.Any(p => (p.Id == -1 || p.Id == workflowId.Value) && (p.AllowedModules.Contains(-1) || p.AllowedModules.Contains((int)module)));
    }
    /// <summary>
    /// Ignores workflow ids: a module allowed on any workflow entry is enough.
    /// </summary>
    public bool HasModuleView(Modules module)
    {
        return AllowedWorkflows.Any(p => p.AllowedModules.Contains(-1) || p.AllowedModules.Contains((int)module));
    }

    public bool HasGlobalAdmin()
    {
        return User.IsGlobalAdmin;
    }

    public bool HasGeneralClaim(ClaimTypesGeneral claim, int? workflowId)
    {
        if (!workflowId.HasValue)
            return false;

        // The -1 general wildcard covers only claims numbered below 101. Example: with
        // AllowedGeneral [-1], a claim valued 50 passes, and one valued 150 fails unless 150 is
        // listed.
        if ((int)claim < 101)
            if (AllowedWorkflows.Any(p => (p.Id == -1 || p.Id == workflowId.Value) && p.AllowedGeneral.Contains(-1)))
                return true;

        return AllowedWorkflows.Any(p => (p.Id == -1 || p.Id == workflowId.Value) && p.AllowedGeneral.Contains((int)claim));
    }
    public bool CanApiQuery()
    {
        // Looks across all workflows and accepts the -1 wildcard without checking the claim's
        // numeric value.
        return AllowedWorkflows.Any(p => p.AllowedGeneral.Contains(-1) || p.AllowedGeneral.Contains((int)ClaimTypesGeneral.ApiQuery));
    }

    /// <summary>
    /// Key is the group id, Value its name.
    /// </summary>
    public List<KeyValuePair<string, string>> Groups { get; set; } = new List<KeyValuePair<string, string>>();
    public void AddGroup(string groupId, string groupName)
    {
        Groups.Add(new KeyValuePair<string, string>(groupId, groupName));
    }

    public void AddWorkflowClaims(List<SecurityRoleClaim> claims)
    {
        // Workflow ids are gathered first so that module and general claims, wherever they sit in
        // the list, attach to every workflow named by any workflows claim.
        var workflowClaims = claims.Where(p => p.ClaimType.Equals(ClaimTypeWorkflows, StringComparison.OrdinalIgnoreCase)).ToList();
        var workflowIds = new List<int>();

        foreach (var claim in workflowClaims)
        {
            // int.Parse throws FormatException on any non-numeric entry.
            workflowIds.AddRange(claim.ClaimValue.Split(";", StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p)).ToList());
        }

        var workflowClaimsList = new List<WorkflowClaims>();

        foreach (var workflowId in workflowIds)
        {
            // Reuses an entry from an earlier call, so repeated calls extend the same
            // WorkflowClaims objects instead of duplicating them.
            var wf = AllowedWorkflows.FirstOrDefault(p => p.Id == workflowId);
            if (wf == null)
            {
                wf = new WorkflowClaims(workflowId);
                AllowedWorkflows.Add(wf);
            }

            workflowClaimsList.Add(wf);
        }

        foreach (var claim in claims)
        {
            // Lowercased so it matches the lowercase constants.
            switch (claim.ClaimType.ToLower())
            {
                case ClaimTypeProjects:
                    AllowedProjects.AddRange(claim.ClaimValue.Split(";", StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p)).ToList());
                    break;

                case ClaimTypeAccounts:
                    AllowedAccounts.AddRange(claim.ClaimValue.Split(";", StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p)).ToList());
                    break;

                case ClaimTypeModules:
                    // Every collected workflow receives the same modules; for example, workflows
                    // "3;5" with modules "1;2" gives both workflow 3 and workflow 5 the modules
                    // [1, 2].
                    workflowClaimsList.ForEach(p => p.AllowedModules.AddRange(claim.ClaimValue.Split(";", StringSplitOptions.RemoveEmptyEntries).Select(a => int.Parse(a)).ToList()));
                    break;

                case ClaimTypeGeneral:
                    workflowClaimsList.ForEach(p => p.AllowedGeneral.AddRange(claim.ClaimValue.Split(";", StringSplitOptions.RemoveEmptyEntries).Select(a => int.Parse(a)).ToList()));
                    break;
            }

        }
    }

    public List<int> AllowedWorkflowsByClaim(ClaimTypesGeneral claim)
    {
        // Matches only explicit claim values, not the -1 wildcard, and returns -1 itself when the
        // all-workflows entry holds the claim.
        return AllowedWorkflows.Where(p => p.AllowedGeneral.Contains((int)claim)).Select(p => p.Id).ToList();
    }
}
