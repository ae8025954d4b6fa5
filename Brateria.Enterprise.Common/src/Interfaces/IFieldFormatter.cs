/*
 * A field formatter rewrites a value in two ways. Execute works on a field result within a
 * document and process and reports progress. FormatValue formats a bare string and logs through
 * the two callbacks it is given.
 */
using System;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A formatter that rewrites the value of a field result.
/// </summary>
public interface IFieldFormatter : ISettingsObject, IItemsCopyPaste
{
    string Description { get; set; }

    FieldFormatterTypes FieldFormatterType { get; }

    string Execute(WorkflowDocument doc, IExtractionResult field, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications source);

    string FormatValue(string value, Action<string> logMsg, Action<string> logInfo, CancellationToken ct, SrcApplications source);
}
