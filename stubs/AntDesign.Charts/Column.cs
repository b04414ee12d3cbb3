// Stand-in for the AntDesign.Charts package (not served): the column chart and its configuration,
// the members the server's health chart binds. It draws the chart as SVG on the server: one bar per
// data row, its label from the row's XField property and its height from the row's YField property.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace AntDesign.Charts;

/// <summary>What a column chart shows: the row properties of its axes and its size.</summary>
public class ColumnConfig
{
    public string XField { get; set; }
    public string YField { get; set; }
    /// <summary>The chart takes its container's width.</summary>
    public bool AutoFit { get; set; }
    public int? Height { get; set; }
    public int? Width { get; set; }
}

/// <summary>A column (bar) chart of the rows in <see cref="Data"/>.</summary>
public class Column : ComponentBase
{
    [Parameter] public object Data { get; set; }
    [Parameter] public ColumnConfig Config { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var rows = (Data as IEnumerable)?.Cast<object>().Select(row => (Label: Read(row, Config.XField)?.ToString() ?? "", Value: ToNumber(Read(row, Config.YField)))).ToList() ?? [];
        var height = Config.Height ?? 300;
        var width = Config.AutoFit || Config.Width is null ? Math.Max(rows.Count * 40, 300) : Config.Width.Value;
        var max = rows.Count == 0 ? 0 : rows.Max(row => row.Value ?? 0);
        var slot = rows.Count == 0 ? width : (double)width / rows.Count;
        const int labelHeight = 20;
        var plot = height - labelHeight;

        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "chart-column");
        builder.AddAttribute(2, "viewBox", $"0 0 {width} {height}");
        builder.AddAttribute(3, "width", Config.AutoFit ? "100%" : width.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(4, "height", height.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(5, "role", "img");
        for (var i = 0; i < rows.Count; i++)
        {
            var (label, value) = rows[i];
            var barHeight = max > 0 ? (value ?? 0) / max * (plot - 10) : 0;
            var x = i * slot;
            builder.OpenElement(6, "g");
            builder.AddAttribute(7, "data-x", label);
            builder.AddAttribute(8, "data-y", value?.ToString(CultureInfo.InvariantCulture) ?? "");
            builder.OpenElement(9, "rect");
            builder.AddAttribute(10, "x", F(x + slot * 0.15));
            builder.AddAttribute(11, "y", F(plot - barHeight));
            builder.AddAttribute(12, "width", F(slot * 0.7));
            builder.AddAttribute(13, "height", F(barHeight));
            builder.AddAttribute(14, "fill", "#1677ff");
            builder.OpenElement(15, "title");
            builder.AddContent(16, $"{label}: {value?.ToString(CultureInfo.InvariantCulture) ?? "-"}");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(17, "text");
            builder.AddAttribute(18, "x", F(x + slot / 2));
            builder.AddAttribute(19, "y", F(height - 5));
            builder.AddAttribute(20, "text-anchor", "middle");
            builder.AddAttribute(21, "font-size", "10");
            builder.AddContent(22, label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    static object Read(object row, string field) => field is null ? null
        : row is IDictionary<string, object> map ? map.TryGetValue(field, out var value) ? value : null
        : row.GetType().GetProperty(field)?.GetValue(row);

    static double? ToNumber(object value) => value is null ? null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
}
