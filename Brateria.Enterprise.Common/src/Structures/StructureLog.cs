using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// The batch structure after each activity of one process, kept as &lt;process id&gt;.obl in
    /// Global.StructureLogFolder and shown by the designer's structure log dialog.
    /// </summary>
    [Serializable]
    public class StructureLog
    {
        public StructureLog()
        {
            Items = new List<StructureLogItem>();
        }

        public List<StructureLogItem> Items { get; set; }
    }

    /// <summary>
    /// The documents and extraction results of a batch after one activity.
    /// </summary>
    [Serializable]
    public class StructureLogItem
    {
        public string ActivityName { get; set; }

        public ActivityTypes ActivityType { get; set; }

        public string ProfileName { get; set; }

        public List<WorkflowDocument> Documents { get; set; }

        public IExtractionResults ExtractionResults { get; set; }
    }
}
