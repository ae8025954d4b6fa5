// Stand-in for Telerik UI for Blazor (Telerik.Blazor): the enums the portal's markup sets.
namespace Telerik.Blazor
{
    public enum StringFilterOperator
    {
        StartsWith,
        Contains
    }

    public enum GridEditMode
    {
        None,
        Inline,
        Incell
    }

    public enum GridFilterMode
    {
        None,
        FilterRow,
        FilterMenu
    }

    public enum GridSelectionMode
    {
        None,
        Single,
        Multiple
    }

    public enum PagerInputType
    {
        Buttons,
        Input
    }

    /// <summary>The numbers are this stand-in's own; the portal casts 7 for its smooth line chart.</summary>
    public enum ChartSeriesType
    {
        Area = 0,
        Bar = 1,
        Column = 3,
        Donut = 4,
        Pie = 6,
        Line = 7
    }

    public enum ChartSeriesStyle
    {
        Normal,
        Smooth,
        Step
    }

    public enum ChartLegendPosition
    {
        Top,
        Bottom,
        Left,
        Right
    }

    public enum ChartSeriesLabelsPosition
    {
        Center,
        InsideEnd,
        OutsideEnd
    }

    /// <summary>The numbers are this stand-in's own; the portal casts 7 for a daily date axis.</summary>
    public enum ChartCategoryAxisBaseUnit
    {
        Fit = 0,
        Years = 1,
        Months = 2,
        Weeks = 3,
        Days = 7
    }
}
