/*
 * Offers three zone header choices: description value, field name, or no header.
 */
namespace Brateria.Enterprise.ValidationPreview.Data.Validation.ImageViewerViewModels
{
    public enum ZoneHeaderTypes
    {
        DescriptionValue,
        FieldName,
        NoHeader
    }
}
