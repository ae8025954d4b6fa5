namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// Represents metadata for a specific image, including its properties, directory, and associated document image
/// information.
/// </summary>
/// <remarks>Use this class to store and retrieve metadata for images stored in a database. Each instance
/// corresponds to a single metadata property for an image, and is linked to its parent image entity. The class is
/// suitable for scenarios such as document management or digital asset tracking, where storing custom metadata for
/// images is required.</remarks>
public class ImageMetadata
{
    /// <summary>
    /// Primary key
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// FK to DocumentImage.Id
    /// </summary>
    public long DocumentImageId { get; set; }

    /// <summary>
    /// Z metadat PDF image z XML Image Directory, Metadata
    /// </summary>
    public string? Directory { get; set; }

    /// <summary>
    /// Property name
    /// </summary>
    public string? PropertyName { get; set; }

    /// <summary>
    /// Property value.
    /// </summary>
    public string PropertyValue { get; set; }

    /// <summary>
    /// Navigační vlastnost na rodiče - v tomto případě DocumentImage
    /// </summary>
    public DocumentImage? DocumentImage { get; set; }
}
