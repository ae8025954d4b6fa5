/*
 * Lists the assemblies in the global assembly cache for a reference-picking dialog. The view
 * model's constructor walks AssemblyCacheEnumerator until it returns null, wraps each entry in an
 * AssemblyViewModel and keeps only entries whose processor architecture suits the current process.
 * The enumerator turns every failing native result into an exception, so a broken cache
 * enumeration surfaces from the constructor.
 */
using System.Runtime.InteropServices;
using System.Text;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ProjectReferencesDialog
{
  public class AssembliesDialogViewModel : ObservableObjectWithContext, IDisposable
  {
    RadObservableCollection<AssemblyViewModel> _assemblies;
    AssemblyViewModel _selectedAssembly;

    public AssembliesDialogViewModel()
    {
      LoadGlobalAssemblies();
    }

    public RadObservableCollection<AssemblyViewModel> Assemblies
    {
      get
      {
        _assemblies ??= [];
        return _assemblies;
      }
    }

    void LoadGlobalAssemblies()
    {
      // Suspending notifications means bound views are updated after ResumeNotifications instead
      // of reacting to the Clear and to each Add.
      Assemblies.SuspendNotifications();
      Assemblies.Clear();

      AssemblyCacheEnumerator enumerator = new();
      IAssemblyName assName = enumerator.GetNextAssembly();
      while (assName != null)
      {
        AssemblyDescription assemblyDescription = new(assName);
        // The token bytes become lowercase hex, e.g. bytes 0xAB, 0x01 give ab01.
        AssemblyViewModel assemblyViewModel = new()
        {
          Name = assemblyDescription.Name,
          Culture = assemblyDescription.Culture,
          ProcessorArchitecture = assemblyDescription.ProcessorArchitecture,
          PublicKeyToken = Convert.ToHexString(assemblyDescription.PublicKeyToken).ToLowerInvariant(),
          Version = assemblyDescription.Version,
          Path = assemblyDescription.Path
        };
        // Dont add any 32bit only assemblies if in 64bit mode
        if (Environment.Is64BitProcess)
        {
          // A 64-bit process keeps everything except entries marked exactly x86; entries with no
          // architecture are kept in either mode.
          if (assemblyDescription.ProcessorArchitecture == null || !assemblyDescription.ProcessorArchitecture.Equals("x86"))
          {
            Assemblies.Add(assemblyViewModel);
          }
        }
        // Dont add any 64bit only assemblies if in 32bit mode
        else
        {
          // Any architecture containing 64, such as AMD64, is skipped in a 32-bit process.
          if (assemblyDescription.ProcessorArchitecture == null || !assemblyDescription.ProcessorArchitecture.Contains("64"))
          {
            Assemblies.Add(assemblyViewModel);
          }
        }

        assName = enumerator.GetNextAssembly();
      }

      Assemblies.ResumeNotifications();
    }

    public AssemblyViewModel SelectedAssembly
    {
      get => _selectedAssembly;
      set
      {
        _selectedAssembly = value;
        OnPropertyChanged("SelectedAssembly");
      }
    }

    /// <summary>
    /// Closes the window with a true dialog result; a null window does nothing.
    /// </summary>
    public void Save(RadWindow w, RadTabControl c)
    {
      if (w is not null)
      {
        w.DialogResult = true;
        w.Close();
      }
    }
  }

  [ComVisible(false)]
  public class AssemblyCacheEnumerator
  {
    IAssemblyEnum _assemblyEnumerator;
    bool _done;

    public AssemblyCacheEnumerator()
    {
      Initialise(null);
    }

    public AssemblyCacheEnumerator(string assemblyName)
    {
      Initialise(assemblyName);
    }

    /// <summary>
    /// A non-null name is parsed as an assembly display name and used as the enumeration filter,
    /// while null enumerates the whole global assembly cache. A negative HRESULT from either native
    /// call is thrown as an exception.
    /// </summary>
    void Initialise(string assemblyName)
    {
      IAssemblyName filter = null;

      int result;
      if (assemblyName != null)
      {
        result = FusionImports.CreateAssemblyNameObject(out filter, assemblyName, CREATE_ASM_NAME_OBJ_FLAGS.CANOF_PARSE_DISPLAY_NAME, IntPtr.Zero);
        if (result < 0)
        {
          Marshal.ThrowExceptionForHR(result);
        }
      }

      result = FusionImports.CreateAssemblyEnum(out _assemblyEnumerator, IntPtr.Zero, filter, ASM_CACHE_FLAGS.ASM_CACHE_GAC, IntPtr.Zero);
      if (result < 0)
      {
        Marshal.ThrowExceptionForHR(result);
      }
    }

    public IAssemblyName GetNextAssembly()
    {
      // Once the end has been seen, later calls return null without calling the native enumerator
      // again.
      if (_done)
      {
        return null;
      }

      int result = _assemblyEnumerator.GetNextAssembly(0, out IAssemblyName an, 0);

      if (result < 0)
      {
        Marshal.ThrowExceptionForHR(result);
      }

      // A null name with a non-failing result marks the end of the enumeration.
      if (an == null)
      {
        _done = true;
        return null;
      }

      return an;
    }
  }
}
