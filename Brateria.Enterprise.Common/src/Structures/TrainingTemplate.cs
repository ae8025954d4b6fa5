using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brateria.Enterprise.Common.Structures;

/// <summary>
/// A document template that a trainable locator has learned field zones for. The template is
/// identified by the locator and the template string its template locator found (unique
/// together); ProjectId groups the templates of one project for export and import.
/// </summary>
[Table("TrainingTemplates")]
public class TrainingTemplate
{
    [Key]
    public int Id { get; set; }

    public Guid ProjectId { get; set; }

    public Guid LocatorId { get; set; }

    /// <summary>
    /// Never null: the stores write an empty string for a missing template string.
    /// </summary>
    [Required]
    public string TemplateString { get; set; } = string.Empty;

    /// <summary>
    /// The learned fields; deleted with the template.
    /// </summary>
    public ICollection<TrainingField> Fields { get; set; } = new List<TrainingField>();
}
