/*
 * Tree node holding one mail-header locator result, with a string-to-string MatchList that starts
 * empty and is filled by callers.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class LocatorMailHeaderResultViewModel : TreeViewItemViewModel
{
    public LocatorMailHeaderResultViewModel(IMailHeaderLocatorResult result, TreeViewItemViewModel parent) : base(parent, false)
    {
        Result = result;
        MatchList = [];
    }

    public IMailHeaderLocatorResult Result { get; set; }

    public Dictionary<string, string> MatchList { get; private set; }
}
