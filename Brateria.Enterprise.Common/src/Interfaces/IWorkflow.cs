using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A workflow: its activities, the document types that flow through it and its process tags.
/// WorkflowBase holds the members.
/// </summary>
public interface IWorkflow : ISettingsObject
{
    Guid Id { get; set; }

    string Name { get; set; }

    WorkflowType WorkflowType { get; set; }

    bool IgnoreErrorDocuments { get; set; }

    string ProcessResultPath { get; set; }

    string ProcessTag1 { get; set; }

    string ProcessTag2 { get; set; }

    string ProcessTag3 { get; set; }

    string ProcessTag4 { get; set; }

    string ProcessTag5 { get; set; }

    string ProcessTagDescription { get; set; }

    List<DocumentType> DocumentTypesInFlow { get; }

    List<IActivityContainer> Activities { get; set; }

    List<IActivityContainer> IndependantActivities { get; }

    bool HasEndPointActivity(IActivityContainer src, IActivityContainer target);
}
