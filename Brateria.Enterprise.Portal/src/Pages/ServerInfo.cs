/*
 * Plain data holder for a server's Guid, host name and display name.
 */
#region Using Directives

using Microsoft.AspNetCore.Mvc.RazorPages;
using Brateria.Enterprise.Portal.Data;

#endregion

namespace Brateria.Enterprise.Portal.Pages;

public class ServerInfo
{
    public Guid ServerGuid { get; set; }
    public string HostName { get; set; }
    public string DisplayName { get; set; }
}
