/*
 * Shows a warning alert that either event hubs or legacy agents are deprecated, with a localized
 * description and a documentation link. The alert renders whenever EventHubs is set, or when the
 * cascaded identity settings have not hidden the agent warning. Only the agent variant offers a
 * "don't show again" button. That button saves the hide flag through the identity service, runs
 * the console reload delegate if one exists, and then sets the cascaded flag so the next render
 * drops the alert.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Universal.Server.Translations;
using UniversalAutomation;

namespace PowerShellUniversal;

public class LegacyRemotingWarning : ComponentBase
{
    /// <summary>
    /// True while DismissAsync runs; it drives the button's loading state and lets the method
    /// ignore repeat clicks.
    /// </summary>
    private bool _dismissing;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The hide flag is checked only when EventHubs is false, so the event hubs warning cannot
        // be dismissed. For example, EventHubs false with the flag true renders nothing.
        if (EventHubs || !IdentitySettings.HideLegacyAgentDeprecationWarning)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "role", "note");
            // Uses the same localized key as the alert message, so assistive technology announces
            // the same text.
            __builder.AddAttribute(2, "aria-label", (string)Loc[EventHubs ? "EventHubsDeprecated" : "PsuAgentsDeprecated"]);
            __builder.OpenComponent<Alert>(3);
            __builder.AddComponentParameter(4, "Type", (AlertType?)AlertType.Warning);
            __builder.AddComponentParameter(5, "ShowIcon", (bool?)true);
            __builder.AddComponentParameter(6, "Message", (string)Loc[EventHubs ? "EventHubsDeprecated" : "PsuAgentsDeprecated"]);
            __builder.AddComponentParameter(7, "Style", "margin-bottom: 16px;");
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(9, "Description");
                __builder2.OpenElement(10, "p");
                __builder2.AddContent(11, (string)Loc[EventHubs ? "EventHubsDeprecatedDescription" : "PsuAgentsDeprecatedDescription"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(12, "\r\n            ");
                __builder2.OpenElement(13, "a");
                __builder2.AddAttribute(14, "href", "https://docs.vendor.example/powershell-universal/config/agent/#agent");
                __builder2.AddAttribute(15, "target", "_blank");
                __builder2.AddAttribute(16, "rel", "noopener noreferrer");
                __builder2.AddContent(17, (string)Loc["SetUpDaldevelAgent"]);
                __builder2.CloseElement();
                // The dismiss button is offered only for the agent variant, because the hide flag
                // only suppresses that variant.
                if (!EventHubs)
                {
                    __builder2.OpenElement(18, "div");
                    __builder2.AddAttribute(19, "style", "margin-top: 8px;");
                    __builder2.OpenComponent<Button>(20);
                    __builder2.AddComponentParameter(21, "Type", (ButtonType?)ButtonType.Link);
                    __builder2.AddComponentParameter(22, "Style", "padding: 0;");
                    // Shows a spinner on the button while the hide flag is being saved.
                    __builder2.AddComponentParameter(23, "Loading", _dismissing);
                    __builder2.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
                    __builder2.AddAttribute(25, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(26, (string)Loc["DontShowAgain"]);
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }

    [Parameter]
    public bool EventHubs { get; set; }

    [CascadingParameter]
    public required IdentitySettings IdentitySettings { get; set; }

    [CascadingParameter]
    public required ConsoleState ConsoleState { get; set; }

    [Inject]
    private IIdentityService IdentityService { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Resources> Loc { get; set; } = null!;

    private async Task DismissAsync()
    {
        // A second click during an update returns here instead of sending another update.
        if (_dismissing) return;

        _dismissing = true;
        try
        {
            // The setting is saved before any local state changes, so the alert stays visible if
            // saving fails.
            await IdentityService.UpdateIdentitySettingsAsync(ConsoleState.Identity.Id, settings =>
            {
                settings.HideLegacyAgentDeprecationWarning = true;
            });

            // Reload is optional; when it is null, only the local flag change below hides the
            // alert.
            if (ConsoleState.Reload != null)
            {
                await ConsoleState.Reload();
            }

            // Set only after both awaits succeed; if either throws, the exception propagates and
            // the warning remains.
            IdentitySettings.HideLegacyAgentDeprecationWarning = true;
        }
        finally
        {
            // Runs even after a failure, so the button leaves its loading state and can be clicked
            // again.
            _dismissing = false;
        }
    }
}
