/*
 * Converts portal ProcessProperties into DossierManagerReprocessMetadata and hands it to
 * DossierManagerReprocessMapper, either to update a document process or to update and return a
 * workflow attachment. Each public method builds a fresh metadata object per call through
 * ToMetadata, so the class holds no state between calls.
 */
using Brateria.Enterprise.Portal.Dto;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.DossierManager;
using Brateria.Enterprise.Core.Settings;
using System.Text.Json;

namespace Brateria.Enterprise.Portal.Data
{
    public class DocProcessUpdater
    {
        /// <summary>
        /// docProcess, tempDocumentProcess and processId pass through unchanged, and only
        /// processProperties is converted.
        /// </summary>
        public void UpdateDocProcess(BaseDocumentProcess docProcess, ProcessProperties processProperties, BaseDocumentProcess tempDocumentProcess, int processId)
        {
            DossierManagerReprocessMapper.UpdateDocProcess(docProcess, ToMetadata(processProperties), tempDocumentProcess, processId);
        }

        public WorkflowDocument UpdateAttachment(WorkflowDocument att, ProcessProperties processProperties)
        {
            return DossierManagerReprocessMapper.UpdateAttachment(att, ToMetadata(processProperties));
        }

        /// <summary>
        /// Copies each property one to one, so processProperties must not be null because its
        /// members are read directly.
        /// </summary>
        private static DossierManagerReprocessMetadata ToMetadata(ProcessProperties processProperties)
        {
            // OldState is the only field that changes shape: the DocumentState enum is cast to its
            // integer value, and a missing state stays null, so a null OldState yields null rather
            // than 0.
            return new DossierManagerReprocessMetadata
            {
                ProjectId = processProperties.ProjectId,
                AccountId = processProperties.AccountId,
                WorkflowId = processProperties.WorkflowId,
                MetaDataPath = processProperties.MetaDataPath,
                UserFileName = processProperties.UserFileName,
                PdfFilePath = processProperties.PdfFilePath,
                DossierId = processProperties.DossierId,
                DossierName = processProperties.DossierName,
                DossierDocumentId = processProperties.DossierDocumentId,
                DossierDocumentIdInt = processProperties.DossierDocumentIdInt,
                DossierDocumentParentId = processProperties.DossierDocumentParentId,
                VirtualTenantId = processProperties.VirtualTenantId,
                TagDescription = processProperties.TagDescription,
                DocumentTags = processProperties.DocumentTags,
                TransactionId = processProperties.TransactionId,
                OldState = processProperties.OldState.HasValue ? (int?)processProperties.OldState.Value : null,
                IsExcluded = processProperties.IsExcluded,
                IsParent = processProperties.IsParent,
                SkipValidationWhenValid = processProperties.SkipValidationWhenValid
            };
        }
    }
}
