/*
 * Zone header styles; adds Preview as value three beyond the validation version.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels
{
    public enum ZoneHeaderTypes
    {
        DescriptionValue,
        FieldName,
        NoHeader,
        Preview
    }
}
