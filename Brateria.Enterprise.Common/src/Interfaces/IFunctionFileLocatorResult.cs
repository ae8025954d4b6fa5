using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A document type found by the function file locator, with the words that matched.
/// </summary>
public interface IFunctionFileLocatorResult
{
    string Type { get; set; }

    string SubType { get; set; }

    string ConditionString { get; set; }

    string ActionSet { get; set; }

    List<IAlternative> MatchedWords { get; set; }

    string FileNameFull { get; set; }

    string FileName { get; }

    WorkflowDocument Document { get; set; }
}
