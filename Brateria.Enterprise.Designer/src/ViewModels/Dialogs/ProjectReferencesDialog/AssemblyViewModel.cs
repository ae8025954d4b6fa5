namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ProjectReferencesDialog
{
  /// <summary>
  /// An assembly the scripts can reference: one of the script project's references or one of the global assembly cache.
  /// </summary>
  public class AssemblyViewModel
  {
    public string Name { get; set; }

    public string Path { get; set; }

    public string Version { get; set; }

    public string PublicKeyToken { get; set; }

    public string Culture { get; set; }

    public string ProcessorArchitecture { get; set; }
  }
}
