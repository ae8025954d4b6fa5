using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// An imported item (mail, file or document): its child documents, import fields and mail text.
/// </summary>
public interface IImportInfo
{
    List<WorkflowDocument> Children { get; set; }

    List<ImportField> ImportFields { get; set; }

    string Subject { get; set; }

    string Body { get; }

    string BodyHtml { get; }
}
