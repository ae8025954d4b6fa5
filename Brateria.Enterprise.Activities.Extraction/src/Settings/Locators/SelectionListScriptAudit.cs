using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Audit of a script that changed a selection-list model result: the names of the changed values
/// and the redacted values before and after the script.
/// </summary>
public sealed record SelectionListScriptAudit(
    string Fingerprint,
    string[] ChangedFields,
    IReadOnlyDictionary<string, string> Original,
    IReadOnlyDictionary<string, string> Output,
    bool ScriptAcceptance);
