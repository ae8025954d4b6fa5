/*
 * Declares immutable records for catalog match diagnostics and per-label training support. The
 * diagnostic scores are nullable, so a process can report a stage without them.
 */
namespace Brateria.Enterprise.SelectionListModel;

public sealed record CatalogProcessDiagnostic(string Label,string Stage,int?Rank,double?Raw,int?Positive,int?Unique,int?Content,bool?Required,CatalogSignalDiagnostic[]Signals);
public sealed record CatalogMatchDiagnostic(CatalogEvidence Evidence,CatalogProcessDiagnostic[]Processes);
public sealed record TrainingLabelSupport(string Label,int Documents,int Families);
