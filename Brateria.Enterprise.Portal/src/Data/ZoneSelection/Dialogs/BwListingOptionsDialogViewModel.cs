/*
 * Holds the listing options dialog state, where the chosen option decides whether the learn-global
 * choice is shown.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Reporting;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class BwListingOptionsDialogViewModel
{
    private BwListingOptions _option;

    public BwListingOptionsDialogViewModel( bool isLearnGlobalAllowed)
    {
        // Option is assigned before IsLearnGlobalAllowed, which does not matter here because
        // CurrentDocument never reads the allowed flag.
        Option = BwListingOptions.CurrentDocument;
        IsLearnGlobalAllowed = isLearnGlobalAllowed;
    }


    public BwListingOptions Option
    {
        get => _option;
        set
        {
            _option = value;
            // Every assignment, even of the same option, clears IsLearnGlobal; the choice is shown
            // only for AllDocuments and only when allowed at construction.
            IsLearnGlobal = false;
            if (value != BwListingOptions.AllDocuments)
            {
                IsLearnGlobalVisible = false;
            }
            else
            {
                IsLearnGlobalVisible = IsLearnGlobalAllowed;
            }
        }
    }
    public bool IsVisible { get; set; }
    public bool IsBlackList { get; set; }

    private bool IsLearnGlobalAllowed { get; set; }
    public bool IsLearnGlobal { get; set; }
    public bool IsLearnGlobalVisible { get; set; }

    public string Title { get; set; }
}
