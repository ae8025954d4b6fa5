using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    /// <summary>
    /// View model behind the zone selection image viewer: the shown document, medium and page, and the zones drawn over
    /// the page (written from its callers, as the validation viewer ImageViewerViewModel beside it).
    /// </summary>
    public class ImageViewerViewModelZ : IDisposable, IImageViewerViewModelBase
    {
        public ImageViewerViewModelZ(WorkflowDocument doc, ZoneSelectionSettings settings, ZoneSelectionBatchViewModel parent, Services.ModalService modalService)
        {
            Document = doc;
            Settings = settings;
            Parent = parent;
            ModalService = modalService;
        }

        internal ZoneSelectionBatchViewModel Parent { get; set; }
        private Services.ModalService ModalService { get; set; }

        public WorkflowDocument Document { get; set; }

        public ZoneSelectionSettings Settings { get; set; }

        public Medium CurrentMedium { get; set; }

        public int PageIndex { get; set; }

        public void Dispose()
        {
        }
    }
}
