using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data
{
    /// <summary>
    /// The image viewer of a batch page as ModuleBatchViewModel uses it: the shown medium and page.
    /// </summary>
    public interface IImageViewerViewModelBase
    {
        Medium CurrentMedium { get; }

        int PageIndex { get; set; }
    }
}
