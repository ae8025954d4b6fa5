using System;
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A validation rule that checks several field results of a document at once.
/// </summary>
public interface IValidationRuleMulti
{
    IValidationRuleResult ExecuteMulti(WorkflowDocument doc, List<IExtractionResult> results, IDocumentProcess docProcess, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SettingsProfile validationSettings = null, int alternativeIndex = 0);
}
