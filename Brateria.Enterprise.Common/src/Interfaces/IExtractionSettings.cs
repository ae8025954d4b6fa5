using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Extraction settings: their own fields and the profile they inherit fields from.
/// </summary>
public interface IExtractionSettings : IItemsCopyPaste
{
    List<IExtractionField> ExtractionFields { get; set; }

    IExtractionSettings ParentProfile { get; set; }

    /// <summary>
    /// The fields of this profile together with those of its parent profiles.
    /// </summary>
    List<IExtractionField> LoadAllExtractionFields();
}
