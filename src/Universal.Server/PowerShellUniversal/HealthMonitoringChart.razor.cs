/*
 * Renders a card that shows per-minute health counts as a column chart, or a warning alert when no
 * points are supplied. OnParametersSet turns each point into an anonymous object with a "minute"
 * label and a "count", and stores them in the data field. The render pass then hands that array
 * and a fixed chart config to the chart. Blazor calls OnParametersSet before rendering whenever
 * parameters change, so the chart always shows the latest Points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AntDesign.Charts;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using PowerShellUniversal.Dtos;
using Universal.Server.Translations;

namespace PowerShellUniversal;

public class HealthMonitoringChart : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::AntDesign.Card>(0);
        __builder.AddComponentParameter(1, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Title));
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            // A null list means the caller was refused access, so it shows the permission warning.
            // An empty list still renders an empty chart.
            if (Points is null)
            {
                __builder2.OpenComponent<global::AntDesign.Alert>(3);
                __builder2.AddComponentParameter(4, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::AntDesign.AlertType?>(global::AntDesign.AlertType.Warning));
                __builder2.AddComponentParameter(5, "ShowIcon", true);
                __builder2.AddComponentParameter(6, "Message", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["MonitoringPermissionRequired"]!));
                __builder2.CloseComponent();
            }
            else
            {
                // Both messages can appear together. For counts 3, null and 5, the total reads 8
                // and the no-records line also shows.
                if (Points.Any(point => point.Count is not null))
                {
                    __builder2.OpenElement(7, "p");
                    __builder2.AddContent(8, Loc["MonitoringRecordedCount", Points.Sum(point => point.Count ?? 0)]!);
                    __builder2.CloseElement();
                }

                if (Points.Any(point => point.Count is null))
                {
                    __builder2.OpenElement(9, "p");
                    __builder2.AddContent(10, Loc["MonitoringNoRecords"]!);
                    __builder2.CloseElement();
                }

                // The integer arguments are render tree sequence numbers. Each must stay constant
                // and unique so Blazor can diff renders correctly.
                __builder2.OpenComponent<global::PowerShellUniversal.ChartAssets>(11);
                __builder2.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
                {
                    __builder3.OpenComponent<global::AntDesign.Charts.Column>(13);
                    __builder3.AddComponentParameter(14, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(data));
                    __builder3.AddComponentParameter(15, "Config", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::AntDesign.Charts.ColumnConfig>(config));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
    }

    [Parameter]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public IReadOnlyList<HealthMonitoringPoint>? Points { get; set; }

    [CascadingParameter]
    public ConsoleState? ConsoleState { get; set; }

    [Inject]
    private IStringLocalizer<Resources> Loc { get; set; } = default!;

    private object[] data = [];
    /// <summary>
    /// XField and YField must match the anonymous property names built in OnParametersSet. Renaming
    /// either one leaves the chart without data.
    /// </summary>
    private readonly ColumnConfig config = new()
    {
        XField = "minute",
        YField = "count",
        AutoFit = true,
        Height = 220
    };

    protected override void OnParametersSet()
    {
        // Uses the console's chosen time zone, falling back to the server's local zone when no
        // cascading state exists.
        var timeZone = ConsoleState?.TimeZone ?? TimeZoneInfo.Local;
        // The offset comes from the Kind of MinuteUtc, so a UTC-kind 14:05 in a +02:00 zone
        // becomes "16:05 +02:00". Null Points yields an empty array.
        data = Points?.Select(point => new
        {
            minute = TimeZoneInfo.ConvertTime(new DateTimeOffset(point.MinuteUtc), timeZone).ToString("HH:mm zzz", System.Globalization.CultureInfo.CurrentCulture),
            count = point.Count
        }).ToArray<object>() ?? [];
    }
}
