/*
 * Tree node holding one function-file locator result, a string-to-string MatchList that starts
 * empty and is filled by callers, and a HasSubType flag that callers set.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class LocatorFunctionFileResultViewModel : TreeViewItemViewModel
{
    public LocatorFunctionFileResultViewModel(IFunctionFileLocatorResult result, TreeViewItemViewModel parent) : base(parent, false)
    {
        Result = result;
        MatchList = [];
    }

    public IFunctionFileLocatorResult Result { get; set; }

    public Dictionary<string, string> MatchList { get; private set; }

    public bool HasSubType { get; set; }
}
