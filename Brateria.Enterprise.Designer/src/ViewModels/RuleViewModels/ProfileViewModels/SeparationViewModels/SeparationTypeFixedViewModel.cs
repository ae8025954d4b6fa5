/*
 * Exposes a fixed separation setting to the designer UI as bindable properties. Each edit goes
 * straight into the underlying SeparationTypeFixed object and raises a change notification. A new
 * page specification is first passed to the page generator with the current step, and it is stored
 * only when that call does not throw.
 */
using Brateria.Enterprise.Activities.Separation.Settings.SeparationType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using ActivityProcessTypeFixedViewModel = Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels.ActivityProcessTypeFixedViewModel;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SeparationViewModels
{
    public class SeparationTypeFixedViewModel : ActivityProcessTypeFixedViewModel
    {
        public SeparationTypeFixedViewModel(TreeViewItemViewModel parent, ActivityProcessType type) : base(parent, type)
        {
            // Uses as, so Settings is null when the given type is not a SeparationTypeFixed.
            Settings = type as SeparationTypeFixed;
        }

        public SeparationTypeFixed Settings { get; set; }

        public int RegionStep
        {
            get => Settings.Step;
            set
            {
                Settings.Step = value;
                OnPropertyChanged("RegionStep");
            }
        }

        public string SeparationPages
        {
            get => Settings.SeparationPages;
            set
            {
                // Proceeds when nothing is stored yet or the text differs; a null value against a
                // stored string also counts as different.
                if (Settings.SeparationPages == null || !Settings.SeparationPages.Equals(value))
                {
                    try
                    {
                        // The generator's result is discarded, so the call serves only as a check
                        // with the current RegionStep. If it throws, the old value stays and no
                        // notification is raised.
                        ProcessPagesGenerator.GenerateProcessPages(value, 5, RegionStep);
                        Settings.SeparationPages = value;
                        OnPropertyChanged("SeparationPages");
                    }
                    catch (Exception)
                    { return; }
                }
            }
        }
    }
}
