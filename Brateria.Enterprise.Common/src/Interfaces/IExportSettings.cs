using System;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Settings of an export activity: destination, content type and credentials profile.
/// </summary>
public interface IExportSettings
{
    IExportDestination IDestination { get; set; }

    ICEContentType DocumentContentType { get; set; }

    Guid AuthenticationSettingsId { get; set; }
}
