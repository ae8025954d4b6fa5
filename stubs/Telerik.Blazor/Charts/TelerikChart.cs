// Stand-in for Telerik UI for Blazor: TelerikChart drawn as plain SVG — column, bar (drawn upright), line and area series
// on a category and a value axis, pie and donut series as rings, with title, legend, labels and tooltips.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components.Common.Charts.Series;

namespace Telerik.Blazor.Components
{
    public class TelerikChart : ComponentBase
    {
        private const double ViewWidth = 600;
        private const double ViewHeight = 320;
        private static readonly string[] Palette = { "#1032cf", "#f3731e", "#1b7f3b", "#c4262e", "#7a3fc0", "#0a8a9c", "#9aa6b8" };
        private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public string Height { get; set; }
        [Parameter] public string Width { get; set; }

        internal List<ChartSeries> Series { get; } = new();
        internal string Title { get; set; }
        internal bool LegendVisible { get; set; } = true;
        internal ChartLegendPosition LegendPosition { get; set; } = ChartLegendPosition.Right;
        internal ChartCategoryAxis CategoryAxis { get; set; }
        internal ChartValueAxis ValueAxis { get; set; }

        /// <summary>Draws the chart again, e.g. after its data changed.</summary>
        public void Refresh() => StateHasChanged();

        internal void PartAdded() => StateHasChanged();

        private static object Read(object item, string field) =>
            string.IsNullOrEmpty(field) ? item : item?.GetType().GetProperty(field)?.GetValue(item);

        private static double ValueOf(ChartSeries series, object item)
        {
            var value = Read(item, series.Field);
            return value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<TelerikChart>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", ChildContent);
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "k-chart telerik-chart");
            builder.AddAttribute(6, "style", $"height: {Height ?? "400px"}; width: {Width ?? "100%"}; display: flex; flex-direction: column;");
            if (!string.IsNullOrEmpty(Title))
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "k-chart-title");
                builder.AddAttribute(9, "style", "text-align: center; font-weight: 600;");
                builder.AddContent(10, Title);
                builder.CloseElement();
            }
            builder.OpenElement(11, "svg");
            builder.AddAttribute(12, "viewBox", $"0 0 {N(ViewWidth)} {N(ViewHeight)}");
            builder.AddAttribute(13, "role", "img");
            builder.AddAttribute(14, "style", "flex: 1; min-height: 0; width: 100%;");
            // Only the first pie or donut series is drawn, and it replaces the whole cartesian
            // plot; Telerik draws several donut series as nested rings.
            var round = Series.FirstOrDefault(s => s.Type is ChartSeriesType.Donut or ChartSeriesType.Pie);
            builder.OpenRegion(15);
            if (round != null)
            {
                RenderRound(builder, round);
            }
            else
            {
                RenderCartesian(builder);
            }
            builder.CloseRegion();
            builder.CloseElement();
            if (LegendVisible)
            {
                builder.OpenRegion(16);
                RenderLegend(builder, round);
                builder.CloseRegion();
            }
            builder.CloseElement();
        }

        private void RenderLegend(RenderTreeBuilder builder, ChartSeries round)
        {
            var entries = round != null
                ? (round.Data ?? Enumerable.Empty<object>()).Select(item => Convert.ToString(Read(item, round.CategoryField), Culture)).ToList()
                : Series.Select((s, i) => s.Name ?? $"Series {i + 1}").ToList();
            builder.OpenElement(0, "ul");
            builder.AddAttribute(1, "class", "k-chart-legend");
            // Only Top moves the legend, above the chart; every other position, the default Right
            // included, puts it in a row below the chart, while Telerik places it on the side that
            // was asked for.
            builder.AddAttribute(2, "style", "list-style: none; display: flex; flex-wrap: wrap; gap: 1em; justify-content: center; margin: 0.5em 0; padding: 0;"
                + (LegendPosition == ChartLegendPosition.Top ? " order: -1;" : null));
            for (var i = 0; i < entries.Count; i++)
            {
                builder.OpenElement(3, "li");
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "style", $"display: inline-block; width: 0.8em; height: 0.8em; margin-right: 0.3em; background: {Palette[i % Palette.Length]};");
                builder.CloseElement();
                builder.AddContent(6, entries[i]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void RenderTooltip(RenderTreeBuilder builder, ChartSeries series, ChartSeriesPoint point)
        {
            if (!series.TooltipVisible && series.TooltipTemplate == null)
            {
                return;
            }
            // The tooltip is an SVG title element, which the browser shows as its own plain hover
            // tip with the text of the template, while Telerik shows a styled popup with the
            // template's markup.
            builder.OpenElement(0, "title");
            if (series.TooltipTemplate != null)
            {
                builder.AddContent(1, series.TooltipTemplate(point));
            }
            else
            {
                builder.AddContent(2, $"{point.Category}: {point.Value}");
            }
            builder.CloseElement();
        }

        /// <summary>Pie and donut: one ring segment per data item.</summary>
        private void RenderRound(RenderTreeBuilder builder, ChartSeries series)
        {
            var items = (series.Data ?? Enumerable.Empty<object>()).ToList();
            var total = items.Sum(item => ValueOf(series, item));
            double cx = ViewWidth / 2, cy = ViewHeight / 2, outer = ViewHeight / 2 - 40;
            var inner = series.Type == ChartSeriesType.Donut ? outer * 0.55 : 0;
            var angle = -Math.PI / 2;
            for (var i = 0; i < items.Count; i++)
            {
                var value = ValueOf(series, items[i]);
                var share = total > 0 ? value / total : 0;
                var sweep = share * 2 * Math.PI;
                var end = angle + Math.Min(sweep, 2 * Math.PI - 1e-6);
                var large = sweep > Math.PI ? 1 : 0;
                string P(double r, double a) => $"{N(cx + r * Math.Cos(a))} {N(cy + r * Math.Sin(a))}";
                var path = inner > 0
                    ? $"M {P(outer, angle)} A {N(outer)} {N(outer)} 0 {large} 1 {P(outer, end)} L {P(inner, end)} A {N(inner)} {N(inner)} 0 {large} 0 {P(inner, angle)} Z"
                    : $"M {N(cx)} {N(cy)} L {P(outer, angle)} A {N(outer)} {N(outer)} 0 {large} 1 {P(outer, end)} Z";
                var point = new ChartSeriesPoint { DataItem = items[i], Category = Read(items[i], series.CategoryField), Value = value, Percentage = share, SeriesName = series.Name };
                builder.OpenElement(0, "path");
                builder.AddAttribute(1, "d", path);
                builder.AddAttribute(2, "fill", Palette[i % Palette.Length]);
                builder.AddAttribute(3, "stroke", "#ffffff");
                builder.OpenRegion(4);
                RenderTooltip(builder, series, point);
                builder.CloseRegion();
                builder.CloseElement();
                // Labels are drawn only here, for pie and donut series; RenderCartesian draws
                // none, while Telerik also labels column, bar, line and area points.
                if (series.LabelsVisible && share > 0)
                {
                    var middle = angle + sweep / 2;
                    // Every position other than OutsideEnd puts the label in the middle of the
                    // ring, so Center, InsideEnd and the other positions look the same here,
                    // unlike in Telerik.
                    var radius = series.LabelsPosition == ChartSeriesLabelsPosition.OutsideEnd ? outer + 14 : (outer + inner) / 2;
                    var x = cx + radius * Math.Cos(middle);
                    builder.OpenElement(5, "text");
                    builder.AddAttribute(6, "x", N(x));
                    builder.AddAttribute(7, "y", N(cy + radius * Math.Sin(middle)));
                    builder.AddAttribute(8, "font-size", "11");
                    builder.AddAttribute(9, "text-anchor", series.LabelsPosition == ChartSeriesLabelsPosition.OutsideEnd ? (x >= cx ? "start" : "end") : "middle");
                    builder.AddContent(10, LabelText(series.LabelsTemplate, point));
                    builder.CloseElement();
                }
                angle += sweep;
            }
        }

        /// <summary>Column, bar, line and area series over the categories.</summary>
        private void RenderCartesian(RenderTreeBuilder builder)
        {
            const double left = 60, right = 20, top = 20, bottom = 50;
            double plotWidth = ViewWidth - left - right, plotHeight = ViewHeight - top - bottom;
            var categories = Categories();
            var values = Series.SelectMany(s => (s.Data ?? Enumerable.Empty<object>()).Select(item => ValueOf(s, item))).ToList();
            var min = ValueAxis?.Min ?? Math.Min(0, values.DefaultIfEmpty(0).Min());
            var max = ValueAxis?.Max ?? Math.Max(values.DefaultIfEmpty(1).Max(), min + 1);
            var unit = ValueAxis?.MajorUnit ?? NiceUnit(max - min);
            var step = Math.Max(1, (int)(ValueAxis?.LabelStep ?? 1));
            double Y(double v) => top + plotHeight - (Math.Clamp(v, min, max) - min) / (max - min) * plotHeight;

            // Value axis: grid lines and labels.
            var tick = 0;
            for (var v = min; v <= max + unit / 1000; v += unit, tick++)
            {
                builder.OpenElement(0, "line");
                builder.AddAttribute(1, "x1", N(left));
                builder.AddAttribute(2, "x2", N(left + plotWidth));
                builder.AddAttribute(3, "y1", N(Y(v)));
                builder.AddAttribute(4, "y2", N(Y(v)));
                builder.AddAttribute(5, "stroke", "#dce2ec");
                builder.CloseElement();
                if (tick % step == 0)
                {
                    builder.OpenElement(6, "text");
                    builder.AddAttribute(7, "x", N(left - 6));
                    builder.AddAttribute(8, "y", N(Y(v) + 4));
                    builder.AddAttribute(9, "font-size", "11");
                    builder.AddAttribute(10, "text-anchor", "end");
                    builder.AddContent(11, v.ToString("N0", Culture));
                    builder.CloseElement();
                }
            }

            // Category axis labels.
            var slot = plotWidth / Math.Max(categories.Count, 1);
            var angle = CategoryAxis?.LabelAngle is { } a && double.TryParse(Convert.ToString(a, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var deg) ? deg
                : categories.Count > 8 ? -45 : 0;
            for (var i = 0; i < categories.Count; i++)
            {
                var x = left + slot * (i + 0.5);
                builder.OpenElement(12, "text");
                builder.AddAttribute(13, "x", N(x));
                builder.AddAttribute(14, "y", N(top + plotHeight + 16));
                builder.AddAttribute(15, "font-size", "11");
                builder.AddAttribute(16, "text-anchor", angle == 0 ? "middle" : "end");
                builder.AddAttribute(17, "transform", angle == 0 ? null : $"rotate({N(angle)} {N(x)} {N(top + plotHeight + 16)})");
                builder.AddContent(18, CategoryText(categories[i]));
                builder.CloseElement();
            }
            builder.OpenElement(19, "line");
            builder.AddAttribute(20, "x1", N(left));
            builder.AddAttribute(21, "x2", N(left + plotWidth));
            builder.AddAttribute(22, "y1", N(top + plotHeight));
            builder.AddAttribute(23, "y2", N(top + plotHeight));
            builder.AddAttribute(24, "stroke", "#7a849b");
            builder.CloseElement();

            var bars = Series.Where(s => s.Type is ChartSeriesType.Column or ChartSeriesType.Bar).ToList();
            for (var si = 0; si < Series.Count; si++)
            {
                var series = Series[si];
                var colour = Palette[si % Palette.Length];
                var items = (series.Data ?? Enumerable.Empty<object>()).ToList();
                var points = new List<(double X, double Y)>();
                for (var i = 0; i < items.Count && i < Math.Max(categories.Count, items.Count); i++)
                {
                    var value = ValueOf(series, items[i]);
                    var point = new ChartSeriesPoint { DataItem = items[i], Category = i < categories.Count ? categories[i] : null, Value = value, SeriesName = series.Name };
                    var centre = left + slot * (i + 0.5);
                    builder.OpenRegion(25);
                    if (series.Type is ChartSeriesType.Column or ChartSeriesType.Bar)
                    {
                        var index = bars.IndexOf(series);
                        var width = slot * 0.7 / Math.Max(bars.Count, 1);
                        var x = centre - slot * 0.35 + width * Math.Max(index, 0);
                        builder.OpenElement(0, "rect");
                        builder.AddAttribute(1, "x", N(x));
                        builder.AddAttribute(2, "y", N(Math.Min(Y(value), Y(0))));
                        builder.AddAttribute(3, "width", N(width));
                        builder.AddAttribute(4, "height", N(Math.Abs(Y(0) - Y(value))));
                        builder.AddAttribute(5, "fill", colour);
                        builder.OpenRegion(6);
                        RenderTooltip(builder, series, point);
                        builder.CloseRegion();
                        builder.CloseElement();
                    }
                    else
                    {
                        points.Add((centre, Y(value)));
                        if (series.MarkersVisible)
                        {
                            builder.OpenElement(7, "circle");
                            builder.AddAttribute(8, "cx", N(centre));
                            builder.AddAttribute(9, "cy", N(Y(value)));
                            builder.AddAttribute(10, "r", "3");
                            builder.AddAttribute(11, "fill", colour);
                            builder.OpenRegion(12);
                            RenderTooltip(builder, series, point);
                            builder.CloseRegion();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseRegion();
                }
                if (points.Count > 0)
                {
                    var line = string.Join(" ", points.Select(p => $"{N(p.X)},{N(p.Y)}"));
                    if (series.Type == ChartSeriesType.Area)
                    {
                        builder.OpenElement(26, "polygon");
                        builder.AddAttribute(27, "points", $"{N(points[0].X)},{N(Y(0))} {line} {N(points[^1].X)},{N(Y(0))}");
                        builder.AddAttribute(28, "fill", colour);
                        builder.AddAttribute(29, "fill-opacity", "0.3");
                        builder.CloseElement();
                    }
                    builder.OpenElement(30, "polyline");
                    builder.AddAttribute(31, "points", line);
                    builder.AddAttribute(32, "fill", "none");
                    builder.AddAttribute(33, "stroke", colour);
                    builder.AddAttribute(34, "stroke-width", "2");
                    // Smooth only rounds the joins of the straight segments, while Telerik draws a
                    // curved line through the points.
                    builder.AddAttribute(35, "stroke-linejoin", series.Style == ChartSeriesStyle.Smooth ? "round" : "miter");
                    builder.CloseElement();
                }
            }
        }

        /// <summary>The axis's Categories, else the first series' CategoryField values.</summary>
        private List<object> Categories()
        {
            if (CategoryAxis?.Categories is { Length: > 0 } given)
            {
                return given.ToList();
            }
            var first = Series.FirstOrDefault();
            return first == null ? new List<object>()
                : (first.Data ?? Enumerable.Empty<object>()).Select(item => string.IsNullOrEmpty(first.CategoryField) ? null : Read(item, first.CategoryField)).ToList();
        }

        private string CategoryText(object category)
        {
            var format = CategoryAxis?.LabelFormat;
            return category == null ? string.Empty
                : string.IsNullOrEmpty(format) ? Convert.ToString(category, Culture)
                : string.Format(Culture, format, category);
        }

        private static double NiceUnit(double range)
        {
            if (range <= 0)
            {
                return 1;
            }
            var rough = range / 5;
            var power = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            var fraction = rough / power;
            return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * power;
        }

        /// <summary>
        /// Fills a label template: each <c>#= expression #</c> is one of dataItem.Member, value, category, percentage
        /// or series.name, optionally multiplied or divided by a number ("percentage*100").
        /// </summary>
        private static string LabelText(string template, ChartSeriesPoint point)
        {
            if (string.IsNullOrEmpty(template))
            {
                return Convert.ToString(point.Value, Culture);
            }
            return Regex.Replace(template, @"#=\s*(.*?)\s*#", match =>
            {
                var expression = Regex.Match(match.Groups[1].Value, @"^([\w.]+)\s*(?:([*/])\s*([\d.]+))?$");
                if (!expression.Success)
                {
                    // Any expression outside this small set throws, while Telerik evaluates label
                    // templates as client-side JavaScript expressions.
                    throw new NotSupportedException($"Chart label template expression '{match.Groups[1].Value}'.");
                }
                var path = expression.Groups[1].Value;
                object value = path switch
                {
                    "value" => point.Value,
                    "category" => point.Category,
                    "percentage" => point.Percentage,
                    "series.name" => point.SeriesName,
                    _ when path.StartsWith("dataItem.", StringComparison.Ordinal) => Read(point.DataItem, path["dataItem.".Length..]),
                    _ => throw new NotSupportedException($"Chart label template field '{path}'.")
                };
                if (expression.Groups[2].Success)
                {
                    var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    var factor = double.Parse(expression.Groups[3].Value, CultureInfo.InvariantCulture);
                    value = Math.Round(expression.Groups[2].Value == "*" ? number * factor : number / factor, 2);
                }
                return Convert.ToString(value, Culture);
            });
        }
    }
}
