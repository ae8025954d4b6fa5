/*
 * Contract for running a workflow over a converted document process and for archiving message
 * errors and reply errors.
 */
using Brateria.Enterprise.Activities.FileConverter;


namespace Brateria.Enterprise.Core.Settings
{
    public interface IExportHandler
    {
        bool ProcessWorkflow(FileConverter fileConverter, BaseDocumentProcess docProcess);
        void ArchiveMessageError(BaseDocumentProcess docProcess);
        void ArchiveMessageReplyError(BaseDocumentProcess docProcess);
    }
}
