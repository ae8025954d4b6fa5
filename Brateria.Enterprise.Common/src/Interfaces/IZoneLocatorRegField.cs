using System;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A zone read at a fixed position with its own OCR settings and a pattern for the value.
/// </summary>
public interface IZoneLocatorRegField : IZoneLocatorItem
{
    double PositionX { get; set; }

    double PositionY { get; set; }

    string Pattern { get; set; }

    Guid OcrZoneSettingsId { get; set; }
}
