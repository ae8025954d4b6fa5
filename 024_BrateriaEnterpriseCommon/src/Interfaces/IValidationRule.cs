using System;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A validation rule that checks a field result of a document.
/// </summary>
public interface IValidationRule : ISettingsObject, IItemsCopyPaste
{
    string Description { get; set; }

    IValidationRuleResult Execute(WorkflowDocument doc, IExtractionResult field, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications source, IDocumentProcess docProcess, IValidationRuleField subField = null);
}
