namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// The site and folder an export writes to.
/// </summary>
public interface IExportDestination
{
    string SiteUrl { get; set; }

    string Folder { get; set; }
}
