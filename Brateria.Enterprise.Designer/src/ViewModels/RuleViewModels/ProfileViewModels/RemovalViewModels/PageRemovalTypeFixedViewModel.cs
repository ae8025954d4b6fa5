/*
 * Exposes a fixed page-removal activity type for editing: RegionStep and PagesToRemove read and
 * write the PageRemovalTypeFixed settings and raise change notifications. A new page list is
 * stored only after it passes through the page generator, which uses the current RegionStep.
 */
using System;
using Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.BaseTypeViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RemovalViewModels
{
    public class PageRemovalTypeFixedViewModel  :ActivityProcessTypeFixedViewModel
    {
        public PageRemovalTypeFixedViewModel(TreeViewItemViewModel parent, ActivityProcessType type):
            base(parent,type)
        {
            Settings = type as PageRemovalTypeFixed;
        }

        public PageRemovalTypeFixed Settings { get; set; }

        public int RegionStep
        {
            get => Settings.Step;
            set
            {
                Settings.Step = value;
                OnPropertyChanged("RegionStep");
            }
        }

        public string PagesToRemove
        {
            get => Settings.PagesToRemove;
            set
            {
                // Text equal to the stored list is skipped and raises no notification.
                if (Settings.PagesToRemove==null || !Settings.PagesToRemove.Equals(value))
                {
                    try
                    {
                        // The generator call, with 5 and the current step, acts as a check: if it
                        // throws, the value is not stored, no notification is raised and the old
                        // list stays.
                        ProcessPagesGenerator.GenerateProcessPages(value, 5, RegionStep);
                        Settings.PagesToRemove = value;
                        OnPropertyChanged("PagesToRemove");
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }
            }
        }
    }
}
