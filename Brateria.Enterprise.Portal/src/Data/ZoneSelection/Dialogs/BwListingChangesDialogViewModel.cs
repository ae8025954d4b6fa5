/*
 * Holds a dialog's title, visibility and chosen handling of listing changes, which starts as
 * IgnoreChanges.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Extensions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Reporting;
using Microsoft.Extensions.Localization;

namespace Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

public class BwListingChangesDialogViewModel
{
    private BwListingChangesOptions _option;
    public BwListingChangesDialogViewModel()
    {
        Option = BwListingChangesOptions.IgnoreChanges;
    }


    public BwListingChangesOptions Option
    {
        get => _option;
        // The setter only stores the value and changes no other property.
        set
        {
            _option = value;
        }
    }

    public bool IsVisible { get; set; }
    public string Title { get; set; }
}
