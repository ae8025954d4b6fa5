using System;
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A locator finds the alternatives of a field in the text of the given documents.
/// </summary>
public interface ILocator : ISettingsObject, IItemsCopyPaste
{
    LocatorTypes LocatorType { get; }

    Region Region { get; set; }

    List<IAlternative> StoredAlternatives { get; set; }

    List<IExtractionPattern> Patterns { get; set; }

    List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress
        , CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*"
        , IDocumentProcess docProcess = null, bool stopOnFirst = false);
}
