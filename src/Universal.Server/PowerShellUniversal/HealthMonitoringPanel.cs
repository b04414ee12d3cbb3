/*
 * Shows a panel of recent activity charts for the signed-in user over a chosen window of 10, 30 or
 * 60 minutes, with the data taken from HealthMonitoringService. On first initialization, on every
 * range change and on every Refresh click, RefreshAsync clears the previous result. It then asks
 * the service for a snapshot covering the chosen minutes up to the current UTC time, and stores
 * either that snapshot or a resource key for an error message. BuildRenderTree reads the shared
 * fields loading, errorKey and snapshot to pick what to show: a skeleton, an error alert, or the
 * window times with three charts. Dispose cancels the token passed to every query, so a load still
 * in flight ends quietly.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Dtos;
using Universal.Server.Services;
using Universal.Server.Translations;

namespace PowerShellUniversal;

/// <summary>
/// Keeps all state in private fields, and each render reads them. No parameters come from a parent
/// component, so the panel depends only on its injected services and the user's choices.
/// </summary>
public class HealthMonitoringPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Cancelled only in Dispose. Its token goes to every service call, and the catch filter in
    /// RefreshAsync checks IsCancellationRequested to tell teardown apart from any other
    /// cancellation.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Matches the first select option so the first load uses a 10-minute window. Only
    /// ChangeRangeAsync changes it, and it is passed to GetAsync together with the current UTC
    /// time.
    /// </summary>
    int minutes = 10;
    /// <summary>
    /// Stays null until a load succeeds, and is reset to null at the start of every refresh, so an
    /// old window is never shown beside a new error.
    /// </summary>
    HealthMonitoringSnapshot snapshot;
    bool loading;
    /// <summary>
    /// Holds a resource key, not message text. The key is looked up through Loc at render time, so
    /// the alert uses the current culture.
    /// </summary>
    string errorKey;

    [Inject] ILogger<HealthMonitoringPanel> Logger { get; set; }
    [Inject] IStringLocalizer<Resources> Loc { get; set; }
    [Inject] AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    [Inject] HealthMonitoringService MonitoringService { get; set; }

    /// <summary>
    /// The integer arguments are sequence numbers the renderer uses to match nodes between renders.
    /// They must stay fixed per source position, which is why every option in the loop reuses 15 to
    /// 17.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AntDesign.Space>(0);
        __builder.AddComponentParameter(1, "Direction", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AntDesign.SpaceDirection>(AntDesign.SpaceDirection.Vertical));
        __builder.AddComponentParameter(2, "Style", "width: 100%");
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<AntDesign.SpaceItem>(4);
            __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<global::PowerShellUniversal.PageToolbarActions>(6);
                __builder3.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    // Disabled while loading so a second refresh cannot start mid-load. Without
                    // that, two loads could overlap: the first to finish would clear loading
                    // early, and the last to finish would decide what is shown.
                    __builder4.OpenComponent<AntDesign.Select<int, int>>(8);
                    __builder4.AddComponentParameter(9, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(minutes));
                    __builder4.AddComponentParameter(10, "OnSelectedItemChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, ChangeRangeAsync)));
                    __builder4.AddComponentParameter(11, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(loading));
                    __builder4.AddComponentParameter(12, "Style", "min-width: 180px");
                    __builder4.AddComponentParameter(13, "aria-label", Loc["MonitoringTimeRange"]);
                    __builder4.AddAttribute(14, "SelectOptions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        // Each option's label passes the number into the "MonitoringLastMinutes"
                        // resource as a format argument. For example, 30 is formatted into that
                        // text and 30 becomes the selected value.
                        int[] opts = [10, 30, 60];
                        for(int i = 0; i < opts.Length; i++)
                        {
                            var option = opts[i];
                            __builder5.OpenComponent<AntDesign.SelectOption<int, int>>(15);
                            __builder5.AddComponentParameter(16, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(option));
                            __builder5.AddComponentParameter(17, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["MonitoringLastMinutes", option]));
                            __builder5.CloseComponent();
                        }
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(18, "\r\n            ");
                    __builder4.OpenComponent<AntDesign.Button>(19);
                    __builder4.AddComponentParameter(20, "Icon", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AntDesign.IconType.Outline.Reload));
                    // RefreshAsync takes no arguments, but the factory accepts a parameterless
                    // Task method for a MouseEventArgs callback. Because the component is the
                    // receiver, it re-renders when the handler yields and again when it finishes.
                    __builder4.AddComponentParameter(21, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshAsync)));
                    __builder4.AddComponentParameter(22, "Loading", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(loading));
                    __builder4.AddComponentParameter(23, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(loading));
                    __builder4.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(25, Loc["Refresh"]);
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(26, "\r\n    ");
            __builder2.OpenComponent<AntDesign.SpaceItem>(27);
            __builder2.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<AntDesign.Alert>(29);
                __builder3.AddComponentParameter(30, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AntDesign.AlertType?>(AntDesign.AlertType.Info));
                __builder3.AddComponentParameter(31, "ShowIcon", true);
                __builder3.AddComponentParameter(32, "Message", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["MonitoringDataCoverage"]));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            // Exactly one body is chosen. Loading wins over an error, and an error wins over a
            // snapshot. When none applies, for example after a cancelled load, only the toolbar
            // and the info alert appear.
            if(loading)
            {
                __builder2.OpenComponent<AntDesign.SpaceItem>(33);
                __builder2.AddAttribute(34, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<AntDesign.Skeleton>(35);
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
            else
            {
                if(errorKey is not null)
                {
                    __builder2.OpenComponent<AntDesign.SpaceItem>(36);
                    __builder2.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<AntDesign.Alert>(38);
                        __builder3.AddComponentParameter(39, "Type", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<AntDesign.AlertType?>(AntDesign.AlertType.Error));
                        __builder3.AddComponentParameter(40, "ShowIcon", true);
                        // errorKey is one of the two keys set in RefreshAsync, so it resolves to
                        // either the permission message or the generic load-failure message.
                        __builder3.AddComponentParameter(41, "Message", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc[errorKey]));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }
                else
                {
                    if(snapshot is not null)
                    {
                        __builder2.OpenComponent<AntDesign.SpaceItem>(42);
                        __builder2.AddAttribute(43, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenElement(44, "span");
                            __builder3.AddContent(45, Loc["MonitoringWindow"]);
                            __builder3.AddContent(46, " ");
                            __builder3.OpenComponent<LocalTime>(47);
                            __builder3.AddComponentParameter(48, "DateTime", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DateTime?>(snapshot.StartUtc));
                            __builder3.CloseComponent();
                            __builder3.AddContent(49, " - ");
                            __builder3.OpenComponent<LocalTime>(50);
                            __builder3.AddComponentParameter(51, "DateTime", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DateTime?>(snapshot.EndUtc));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                            // LastUpdatedUtc is nullable, so the persisted-time paragraph appears
                            // only when the snapshot carries a value. The window start and end are
                            // always shown.
                            if(snapshot.LastUpdatedUtc is DateTime lastUpdatedUtc)
                            {
                                __builder3.OpenElement(52, "p");
                                __builder3.AddContent(53, Loc["MonitoringLastPersisted"]);
                                __builder3.AddContent(54, " ");
                                __builder3.OpenComponent<LocalTime>(55);
                                __builder3.AddComponentParameter(56, "DateTime", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DateTime?>(lastUpdatedUtc));
                                __builder3.CloseComponent();
                                __builder3.CloseElement();
                            }
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(57, "\r\n        ");
                        __builder2.OpenComponent<AntDesign.SpaceItem>(58);
                        __builder2.AddAttribute(59, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            // All three charts draw from the same snapshot, each with its own
                            // series, so they always cover the same window.
                            __builder3.OpenComponent<global::PowerShellUniversal.HealthMonitoringChart>(60);
                            __builder3.AddComponentParameter(61, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["MonitoringApiRequests"]));
                            __builder3.AddComponentParameter(62, "Points", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<HealthMonitoringPoint>>(snapshot.ApiRequests));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(63, "\r\n        ");
                        __builder2.OpenComponent<AntDesign.SpaceItem>(64);
                        __builder2.AddAttribute(65, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<global::PowerShellUniversal.HealthMonitoringChart>(66);
                            __builder3.AddComponentParameter(67, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["MonitoringSessionStarts"]));
                            __builder3.AddComponentParameter(68, "Points", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<HealthMonitoringPoint>>(snapshot.SessionStarts));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(69, "\r\n        ");
                        __builder2.OpenComponent<AntDesign.SpaceItem>(70);
                        __builder2.AddAttribute(71, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenComponent<global::PowerShellUniversal.HealthMonitoringChart>(72);
                            __builder3.AddComponentParameter(73, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Loc["MonitoringAppEvents"]));
                            __builder3.AddComponentParameter(74, "Points", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<HealthMonitoringPoint>>(snapshot.AppEvents));
                            __builder3.CloseComponent();
                        }));
                        __builder2.CloseComponent();
                    }
                }
            }
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// The first load starts here. Blazor renders once when the awaited call yields, so the
    /// skeleton appears at once, then renders again when the task completes.
    /// </summary>
    protected override Task OnInitializedAsync() => RefreshAsync();

    /// <summary>
    /// Sets minutes before refreshing so the new query uses the new window. Because the select's
    /// callback targets this component, a render follows the await.
    /// </summary>
    async Task ChangeRangeAsync(int value)
    {
        minutes = value;
        await RefreshAsync();
    }

    async Task RefreshAsync()
    {
        // All three fields are reset before the first await, so the render during the wait shows
        // only the skeleton. A stale snapshot or error never outlives a new attempt.
        loading = true;
        errorKey = null;
        snapshot = null;

        try
        {
            // The authentication state is read on every refresh, so the principal passed to the
            // service is the current one and not one cached at initialization.
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            // If Dispose cancels the token during this call, the resulting
            // OperationCanceledException is swallowed. snapshot and errorKey then stay null, and
            // nothing is reported for a component that is going away.
            snapshot = await MonitoringService.GetAsync(authState.User, minutes, DateTime.UtcNow, lifetime.Token);
        }
        catch(OperationCanceledException) when(lifetime.IsCancellationRequested)
        {
        }
        catch(UnauthorizedAccessException)
        {
            // A permission failure is shown to the user but not logged.
            errorKey = "MonitoringPermissionRequired";
        }
        catch(Exception ex) when(ex is DbException or RetryLimitExceededException)
        {
            // Database errors and Entity Framework retry exhaustion are logged with the exception
            // and shown as the generic load failure.
            Logger.LogError(ex, "Failed to query health monitoring activity.");
            errorKey = "MonitoringLoadFailed";
        }
        catch(InvalidOperationException ex)
        {
            // InvalidOperationException also shows the generic failure, but with a different log
            // message. Any exception type not matched here leaves the method after the finally
            // block has run.
            Logger.LogError(ex, "Failed to load health monitoring activity.");
            errorKey = "MonitoringLoadFailed";
        }
        finally
        {
            // Runs on every path, including an escaping exception, so the select and the button
            // are enabled again and the spinner stops.
            loading = false;
        }
    }

    /// <summary>
    /// Only cancels the token. A query still pending observes the cancellation, and RefreshAsync
    /// swallows it through the filtered catch.
    /// </summary>
    public void Dispose() => lifetime.Cancel();
}
