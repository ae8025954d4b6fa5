using Brateria.Components.Components.Icons;

namespace Brateria.Components.Models;

/// <summary>
/// A single step entry for <c>EvviviaSteps</c> (Feature 11). Each step
/// carries a header label, optional description and optional icon.
/// </summary>
/// <param name="Label">The step header. Required.</param>
/// <param name="Description">
/// Optional secondary text shown below the label.
/// </param>
/// <param name="Icon">
/// Optional <see cref="EvviviaIcon"/> rendered before the step's label / number.
/// </param>
public sealed record EvviviaStep(string Label, string? Description = null, EvviviaIcon? Icon = null);
