using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A class (document type) found for a document, with its confidence.
/// </summary>
public interface IClassLocatorResult
{
    string Type { get; set; }

    double Confidence { get; set; }

    bool IsConfident { get; set; }

    string FileNameFull { get; set; }

    string FileName { get; }

    WorkflowDocument Document { get; set; }
}
