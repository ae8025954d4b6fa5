using System;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A validation rule that checks a field result of a document.
/// </summary>
public interface IValidationRule : ISettingsObject, IItemsCopyPaste
{
    string Description { get; set; }

    ValidationRuleTypes ValidationRuleType { get; }

    IValidationRuleResult Execute(WorkflowDocument doc, IExtractionResult field, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications source, IDocumentProcess docProcess, IValidationRuleField subField = null);

    /// <summary>
    /// Checks one alternative of the field. Callers that only test a value pass no process,
    /// progress or token.
    /// </summary>
    IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField, IDocumentProcess docProcess = null, IProgress<ProgressMessage> progress = null, CancellationToken ct = default, SettingsProfile validationSettings = null);
}
