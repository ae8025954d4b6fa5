using Brateria.Enterprise.Common.Training;
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Structures.Training
{
    /// <summary>
    /// The JSON form of a project's training data, written by SqlFieldTemplateStore.ExportProject and
    /// read by ImportProject.
    /// </summary>
    public sealed class ProjectTrainingExport
    {
        public Guid ProjectId { get; set; }

        public List<TemplateExport> Templates { get; set; } = new List<TemplateExport>();
    }

    /// <summary>
    /// One training template of an export, with its fields.
    /// </summary>
    public sealed class TemplateExport
    {
        public Guid LocatorId { get; set; }

        public string TemplateString { get; set; }

        public List<FieldExport> Fields { get; set; } = new List<FieldExport>();
    }

    /// <summary>
    /// One learned field of an exported template.
    /// </summary>
    public sealed class FieldExport
    {
        public Guid FieldId { get; set; }

        public string FieldName { get; set; }

        public int ChangedCntr { get; set; }

        public StoredFieldZone Zone { get; set; }
    }
}
