/*
 * View model for a zone-type locator field. The constructor only sets Type to Zone after the base
 * constructor runs, so all other behaviour comes from LocatorZoneItemViewModel.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public class LocatorZoneZoneFieldViewModel : LocatorZoneItemViewModel
{
    public LocatorZoneZoneFieldViewModel(int imgWidth, int imgHeight, IZoneLocatorItem field, List<IZoneLocatorItem> fields, string srcFile, ZoneLocatorTemplateDialogViewModel parent)
        : base(imgWidth, imgHeight, field, fields, srcFile, parent)
    {
        Type = ZoneLocatorFieldTypes.Zone;
    }
}
