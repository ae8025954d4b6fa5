/*
 * License graph kinds, numbered 0 to 2 implicitly, each labeled through a Description attribute.
 */
using System;
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum LicenseGraphs
    {
          [Description("Total volumes")]
        Total,

        [Description("Total per type")]
        Type,

        [Description("Usage volumes")]
        Usage
    }
}
