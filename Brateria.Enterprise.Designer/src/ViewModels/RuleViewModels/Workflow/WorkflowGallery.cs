/*
 * A named group of palette items with a description and colors held as strings; Shapes starts as
 * an empty collection.
 */
using System.Collections.ObjectModel;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
    public class WorkflowGallery
    {
        public ObservableCollection<GalleryItem> Shapes { get; set; } = new ObservableCollection<GalleryItem>();

        public string Header { get; set; }

        public string Description { get; set; }

        public string BackgroundColor { get; set; }

        public string ForegroundColor { get; set; }
    }
}
