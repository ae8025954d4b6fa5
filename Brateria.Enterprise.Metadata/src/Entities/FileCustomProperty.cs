using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// The key is (DocumentFileId, PropertyName), so a name can occur once per file.
/// </summary>
public class FileCustomProperty
{
    private string _propertyName;

    /// <summary>FK to DocumentFile.Id.</summary>
    public long DocumentFileId { get; set; }

    /// <summary>Jméno vlastnosti - nemyslim si, že by to mohlo být delší něž 400 znaků.</summary>
    [MaxLength(400)]
    public string PropertyName
    {
        get => _propertyName;
        // Null becomes an empty string, so this key part is never null. Names over 400 characters
        // keep their first 400, matching MaxLength. Two names that share those first 400
        // characters collide on the key.
        set => _propertyName = value == null 
            ? string.Empty
            : value.Length > 400 
                ? value.Substring(0, 400)
                : value;
    }

    /// <summary>Všech možnosti vlastnosti, která se mají zobrazit. Tady myslím, že vím až dost.</summary>
    public string PropertyValue { get; set; }

    /// <summary>
    /// Navigation property to the parent <see cref="Entities.DocumentFile"/>.
    /// </summary>
    public DocumentFile DocumentFile { get; set; }
}
