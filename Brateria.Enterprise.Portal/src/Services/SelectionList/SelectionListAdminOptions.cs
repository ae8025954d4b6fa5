/*
 * Immutable record pairing a registration flag with read-only lists of repositories, tenant
 * choices and profile choices.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Services.SelectionList {
    /// <summary>
    /// Record equality compares the three lists by reference, not by their elements.
    /// </summary>
    public sealed record SelectionListAdminOptions(
        bool CanRegister,
        IReadOnlyList<string> Repositories,
        IReadOnlyList<SelectionListTenantChoice> Tenants,
        IReadOnlyList<SelectionListProfileChoice> Profiles);
}
