/*
 * Renders a resource page with two tabs, XAML and PowerShell, each holding a code editor bound to
 * a different string property of the same item. It wraps Shared.ResourcePage and passes it the
 * title, breadcrumb and settings, plus a tab-change callback that records the selected tab. The
 * stored tab drives the pane styles, so only the selected pane is visible. References to both
 * editors are captured while rendering, so AllowNextNavigation can forward to each one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.Extensions.Localization;
using AntDesign;
using Universal.Server.Translations;

namespace PowerShellUniversal;

public class PortalCodeEditor<TItem> : ComponentBase where TItem : IModel
{
    /// <summary>
    /// Holds the key of the selected tab. It starts as "Xaml" to match the DefaultTab passed to the
    /// page. TabStyle compares it against the pane Key values, not the Tab labels, so the
    /// comparison uses "Xaml" rather than "XAML".
    /// </summary>
    private string _tab = "Xaml";
    
    [Inject]
    private IStringLocalizer<Resources> Loc { get; set; } = default!;
    
    [Parameter]
    public TItem Item { get; set; } = default!;

    [Parameter]
    public string? Title { get; set; }

    [Parameter]
    public string? Description { get; set; }

    [Parameter]
    public string? Resource { get; set; }
    
    [Parameter]
    public string? ListTitle { get; set; }
    
    [Parameter]
    public string? ListHref { get; set; }
    
    [Parameter]
    public Expression<Func<TItem, string>>? XamlProperty { get; set; }
    
    [Parameter]
    public Expression<Func<TItem, string>>? PowerShellProperty { get; set; }
    
    [Parameter]
    public RenderFragment? Settings { get; set; }

    /// <summary>
    /// The callback is created with this component as receiver, so Blazor re-renders it after the
    /// call, and TabStyle then recomputes both pane styles.
    /// </summary>
    private void HandleTabChange(string tab)
    {
        _tab = tab;
    }
    
    /// <summary>
    /// Assigned by the reference captures inside the tab fragment. Both fields stay null until the
    /// editors have rendered.
    /// </summary>
    Shared.ResourceCodeEditor<TItem>? _xamlEditor;
    Shared.ResourceCodeEditor<TItem>? _powerShellEditor;

    /// <summary>
    /// The null-conditional calls make this do nothing for any editor that has not rendered yet.
    /// </summary>
    public void AllowNextNavigation()
    {
        _xamlEditor?.AllowNextNavigation();   
        _powerShellEditor?.AllowNextNavigation();   
    }

    /// <summary>
    /// An unselected pane is hidden with CSS rather than left out of the tree, so both editors and
    /// their captured references stay alive across tab switches. For example, with _tab set to
    /// "PowerShell", TabStyle("Xaml") returns "display: none;".
    /// </summary>
    private string TabStyle(string tab)
    {
        if (_tab == tab)
            return "flex-grow: 1; display: flex; flex-direction: column;";
        else
            return "display: none;";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        IReadOnlyList<PageCrumb> breadcrumb = new PageCrumb[]
        {
            new PageCrumb(ListTitle, ListHref, null),
            new PageCrumb(Title, null, null)
        };

        // The item argument is ignored here; the Settings fragment is passed through unchanged.
        RenderFragment<TItem> titleSettings = context => settingsBuilder =>
        {
            settingsBuilder.AddContent(9, Settings);
        };

        RenderFragment<TItem> tabs = context => tabsBuilder =>
        {
            tabsBuilder.OpenComponent<TabPane>(11);
            tabsBuilder.AddComponentParameter(12, "Tab", "XAML");
            tabsBuilder.AddComponentParameter(13, "Key", "Xaml");
            tabsBuilder.AddComponentParameter(14, "Style", TabStyle("Xaml"));
            tabsBuilder.AddAttribute(15, "ChildContent", (RenderFragment)(editorBuilder =>
            {
                editorBuilder.OpenComponent<Shared.ResourceCodeEditor<TItem>>(16);
                editorBuilder.AddComponentParameter(17, "Language", "xml");
                editorBuilder.AddComponentParameter(18, "Property", XamlProperty);
                // The editor gets the item that ResourcePage passes into the fragment, not this
                // component's Item parameter.
                editorBuilder.AddComponentParameter(19, "Item", context);
                editorBuilder.AddComponentParameter(20, "Title", "XAML");
                editorBuilder.AddComponentParameter(21, "Resource", Resource);
                // The capture hands over an object, so it is cast before being stored for
                // AllowNextNavigation.
                editorBuilder.AddComponentReferenceCapture(22, value => _xamlEditor = (Shared.ResourceCodeEditor<TItem>)value);
                editorBuilder.CloseComponent();
            }));
            tabsBuilder.CloseComponent();
            tabsBuilder.AddMarkupContent(23, "\r\n        ");
            tabsBuilder.OpenComponent<TabPane>(24);
            tabsBuilder.AddComponentParameter(25, "Tab", "PowerShell");
            tabsBuilder.AddComponentParameter(26, "Key", "PowerShell");
            tabsBuilder.AddComponentParameter(27, "Style", TabStyle("PowerShell"));
            tabsBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(editorBuilder =>
            {
                editorBuilder.OpenComponent<Shared.ResourceCodeEditor<TItem>>(29);
                editorBuilder.AddComponentParameter(30, "Language", "powershell");
                editorBuilder.AddComponentParameter(31, "Property", PowerShellProperty);
                editorBuilder.AddComponentParameter(32, "Item", context);
                editorBuilder.AddComponentParameter(33, "Title", "PowerShell");
                editorBuilder.AddComponentParameter(34, "Resource", Resource);
                editorBuilder.AddComponentReferenceCapture(35, value => _powerShellEditor = (Shared.ResourceCodeEditor<TItem>)value);
                editorBuilder.CloseComponent();
            }));
            tabsBuilder.CloseComponent();
        };

        builder.OpenComponent<Shared.ResourcePage<TItem>>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.AddComponentParameter(2, "Description", Description);
        builder.AddComponentParameter(3, "Item", Item);
        builder.AddComponentParameter(4, "Breadcrumb", breadcrumb);
        builder.AddComponentParameter(5, "Resource", Resource);
        // Tab changes reach HandleTabChange through this callback.
        builder.AddComponentParameter(6, "OnTabChange", EventCallback.Factory.Create<string>(this, HandleTabChange));
        builder.AddComponentParameter(7, "DefaultTab", "Xaml");
        builder.AddAttribute(8, "TitleSettings", titleSettings);
        builder.AddAttribute(10, "Tabs", tabs);
        builder.CloseComponent();
    }
}
