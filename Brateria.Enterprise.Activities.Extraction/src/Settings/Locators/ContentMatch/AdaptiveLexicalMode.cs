/*
 * Lists the adaptive lexical modes: off or one of two replay layouts.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public enum AdaptiveLexicalMode
{
    Off,
    ReplayPa10Layout,
    ReplayPa5Layout
}
