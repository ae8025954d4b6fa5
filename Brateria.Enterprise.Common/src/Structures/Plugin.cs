/*
 * Subclasses of the export batch and document types that add no members and only forward their
 * constructors to the base.
 */
namespace Brateria.Enterprise.Common.Structures
{
    public class PluginBatchStruct : StatsExportBatch
    {
        public PluginBatchStruct() : base(){}        
    }

    public class PluginDocStruct : StatsExportDoc
    {
        public PluginDocStruct() : base() { }
        public PluginDocStruct(WorkflowDocument doc): base(doc) { }
    }
}
