/*
 * Enumerations for the removal mode, the way pages are selected and how empty media is handled.
 * The settings classes save these as integers, so reordering members changes what saved settings
 * load as.
 */
using Brateria.Enterprise.Common;
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Removal.Settings;

public enum RemovalTypes
{
    [Description("Remove documents")]
    RemoveDocument,
    [Description("Remove pages of document media")]
    RemovePages
}
public enum PageRemovalTypes
{
    Fixed,
    Blank,
    Locator,
    Complex
}
public enum EmptyMediaHandling
{
    [Description("Remove document")]
    RemoveDocument,
    [Description("Generate error")]
    ThrowError
}
