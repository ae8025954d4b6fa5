/*
 * Tree-node view model that supplies help text for the inventory removal type, and also for a
 * saved mode that no longer exists.
 */
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels
{
  public sealed class DupRemovalTypeInventoryViewModel : DupRemovalTypeViewModelBase
  {
    public DupRemovalTypeInventoryViewModel(DupRemovalTypeBase settings, TreeViewItemViewModel parent)
      : base(settings, parent)
    {
    }

    /// <summary>
    /// Picks the text by the runtime type of the settings: a DupRemovalTypeUnavailable object gets
    /// the removed-mode warning, and any other object gets the inventory description.
    /// </summary>
    public string Help => Settings is DupRemovalTypeUnavailable
      ? "This saved mode has been removed. Select a supported mode before running the flow."
      : "Recalculates exact duplicates across the entire Inventory using stored file hashes. Only duplicate fields are updated; no documents are removed and no process steps are changed. The flow waits for completion. No input document files are required.";
  }
}
