/*
 * Entity mapped to the Certificates table, holding one certificate's descriptive data and validity
 * window for an external system.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brateria.Enterprise.Common.Structures;

[Table("Certificates")]
public class Certificates
{
    [Key]
    public int Id { get; set; }
    
    [Required]
    public string Description { get; set; }
    
    [MaxLength(100)]
    public string? Thumbprint { get; set; }
    
    [MaxLength(500)]
    public string? SubjectName { get; set; }
    
    [MaxLength(500)]
    public string? IssuerName { get; set; }
    
    public DateTime ValidFrom { get; set; }
    
    public DateTime ValidTo { get; set; }
    
    [MaxLength(1000)]
    public string? Notes { get; set; }
    
    [MaxLength(50)]
    public string? Environment { get; set; }
    
    /// <summary>
    /// Foreign key for the ExternalSystem navigation below, paired by EF's naming convention.
    /// </summary>
    public Guid ExternalSystemId { get; set; }

    // Navigation property
    public virtual ExternalSystems ExternalSystem { get; set; }
    
    /// <summary>
    /// New instances start active, with both timestamps set to the UTC time of construction.
    /// </summary>
    public bool IsActive { get; set; } = true;
    
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
