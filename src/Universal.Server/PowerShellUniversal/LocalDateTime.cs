using System;
using System.Timers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PowerShellUniversal;

/// <summary>
/// Represents a Blazor component for displaying a local date and time value.
/// </summary>
public sealed class LocalTime : ComponentBase
{
    /// <summary>
    /// Gets or sets the current time provider.
    /// </summary>
    [Inject] public TimeProvider TimeProvider { get; set; } = default!;

    /// <summary>
    /// Gets or sets the DateTime value to display.
    /// </summary>
    [Parameter] public DateTime? DateTime { get; set; }

    /// <summary>
    /// Gets or sets the instance of ConsoleState to use for the component.
    /// </summary>
    [CascadingParameter] public ConsoleState ConsoleState { get; set; } = default!;

    /// <summary>
    /// Builds the render tree for the component.
    /// </summary>
    /// <param name="builder">The RenderTreeBuilder instance.</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null value renders nothing at all, not an empty placeholder.
        if (DateTime.HasValue)
        {
            builder.AddContent(0, ToLocalDateTime(DateTime.Value));
        }
    }

    /// <summary>
    /// Converts a UTC DateTime value to the local DateTime based on the current time zone.
    /// </summary>
    /// <param name="dateTime">The UTC DateTime value to convert.</param>
    /// <returns>The local DateTime value.</returns>
    private DateTime ToLocalDateTime(DateTime dateTime)
    {
        // The time zone cascaded through ConsoleState wins; the provider's local zone is used only
        // when it is null. ConsoleState must be cascaded, or this throws.
        var currentTimeZone = ConsoleState.TimeZone ?? TimeProvider.LocalTimeZone;
        // Only Utc values are shifted. For example, 12:00 Utc in a zone at UTC+2 shows 14:00.
        // Local and Unspecified values pass through unchanged.
        return dateTime.Kind switch
        {
            DateTimeKind.Unspecified => dateTime, //this assumes that the unspecified date is already in the users local time zone
            DateTimeKind.Local => dateTime,
            _ => System.DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(dateTime, currentTimeZone), DateTimeKind.Local)
        };
    }
}
