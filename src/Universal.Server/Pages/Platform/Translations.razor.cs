/*
 * Shows the admin page that lists stored translations in a sortable table, with a search box and
 * buttons to add, edit, open and delete entries. The render tree is built by hand. Every change
 * ends in Reload, which re-reads all translations from the database and narrows them by the
 * current search text. Callbacks are created against this component, so Blazor re-renders it after
 * each one finishes, and the table picks up the refreshed list.
 */
using System.Threading.Tasks;
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using AntDesign;
using Microsoft.AspNetCore.Components.Web;
using PowerShellUniversal;
using Microsoft.Extensions.Localization;
using Universal.Server.Translations;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using OneOf;

namespace Universal.Server.Pages.Platform;

[Authorize]
[Layout(typeof(MainLayout))]
[Route("/admin/platform/translations")]
public class Translations : ComponentBase 
{
    [Inject]
    IStringLocalizer<Resources> Loc { get; set; }

    [Inject]
    IDatabase Database { get; set; }
    
    /// <summary>
    /// Stays null until the first Reload finishes, so the first render hands the table a null data
    /// source while _loading is true.
    /// </summary>
    IEnumerable<Translation>? _items = null;
    private string _searchString;
    bool _loading;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position so the diff can match
    /// frames across renders. They must stay unique and constant, and gaps between them are
    /// harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConsolePageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Translations");
        builder.AddComponentParameter(2, "Description", (string)Loc["TranslationsDescription"]);
        builder.AddComponentParameter(3, "Icon", IconType.Outline.Translation);
        builder.AddComponentParameter(4, "ResourceType", typeof(Translation));
        builder.AddComponentParameter(5, "Resource", "platform.translations");
        builder.AddComponentParameter(6, "DocumentationUrl", "platform/translations");
        builder.AddAttribute(7, "Extra", (RenderFragment)(extra =>
        {
            extra.OpenComponent<TranslationForm>(8);
            // A new translation saved from the header form triggers OnSaved, which reloads the
            // list.
            extra.AddComponentParameter(9, "OnSaved", EventCallback.Factory.Create<Translation>(this, OnSaved));
            extra.CloseComponent();
        }));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Table<Translation>>(11);
            content.AddComponentParameter(12, "DataSource", _items);
            content.AddComponentParameter(13, "Loading", _loading);
            content.AddAttribute(14, "TitleTemplate", (RenderFragment)(title =>
            {
                title.OpenComponent<GridRow>(15);
                // The OneOf cast gives the parameter its exact declared type; the int 16 is
                // wrapped as a gutter value.
                title.AddComponentParameter(16, "Gutter",
                    (OneOf<int, Dictionary<string, int>, (int, int), (Dictionary<string, int>, int), (int, Dictionary<string, int>), (Dictionary<string, int>, Dictionary<string, int>)>)16);
                title.AddAttribute(17, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<GridCol>(18);
                    // This span of 16 and the search column's 8 fill the 24-column Ant Design
                    // grid.
                    row.AddComponentParameter(19, "Span", (OneOf<string, int>)16);
                    row.AddAttribute(20, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<Title>(21);
                        col.AddComponentParameter(22, "Level", 3);
                        col.AddAttribute(23, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(24, (string)Loc["Translations"]);
                        }));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<GridCol>(26);
                    row.AddComponentParameter(27, "Span", (OneOf<string, int>)8);
                    row.AddAttribute(28, "ChildContent", (RenderFragment)(col =>
                    {
                        col.OpenComponent<Search>(29);
                        col.AddComponentParameter(30, "Placeholder", (string)Loc["Search"]);
                        // Search is applied only when OnSearch fires, not on every keystroke.
                        // ValueChanged only stores the text.
                        col.AddComponentParameter(31, "OnSearch", EventCallback.Factory.Create<string>(this, Reload));
                        col.AddComponentParameter(32, "Value", _searchString);
                        // Value, ValueChanged and ValueExpression together are the hand-written
                        // form of @bind-Value on the search input.
                        col.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _searchString = value; }));
                        col.AddComponentParameter(34, "ValueExpression", (Expression<Func<string>>)(() => _searchString));
                        col.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                title.CloseComponent();
            }));
            content.AddAttribute(35, "ChildContent", (RenderFragment<Translation>)(context => columns =>
            {
                columns.OpenComponent<ActionColumn>(36);
                columns.AddComponentParameter(37, "Title", (string)Loc["Actions"]);
                columns.AddAttribute(38, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<Space>(39);
                    actions.AddAttribute(40, "ChildContent", (RenderFragment)(space =>
                    {
                        // Read-only translations get no action buttons, so their Actions cell
                        // stays empty.
                        if (!context.ReadOnly)
                        {
                            space.OpenComponent<TranslationForm>(41);
                            space.AddComponentParameter(42, "Item", context);
                            space.AddComponentParameter(43, "Edit", true);
                            // The saved item is discarded; the whole list is re-read instead of
                            // patching one row.
                            space.AddComponentParameter(44, "OnSaved", EventCallback.Factory.Create<Translation>(this, _ => Reload()));
                            space.CloseComponent();

                            space.OpenComponent<ResourceEdit>(46);
                            // The edit link is keyed by LanguageId.
                            space.AddComponentParameter(47, "Url", "/admin/platform/translations/" + context.LanguageId);
                            space.CloseComponent();

                            space.OpenComponent<ResourceDeleteButton<Translation>>(49);
                            space.AddComponentParameter(50, "Item", context);
                            space.AddComponentParameter(51, "OnDeleted", EventCallback.Factory.Create(this, Reload));
                            space.CloseComponent();
                        }
                    }));
                    actions.CloseComponent();
                }));
                columns.CloseComponent();

                columns.OpenComponent<PropertyColumn<Translation, string>>(53);
                columns.AddComponentParameter(54, "Property", (Expression<Func<Translation, string>>)(x => x.Name));
                columns.AddComponentParameter(55, "Title", (string)Loc["Name"]);
                columns.AddComponentParameter(56, "Sortable", true);
                columns.CloseComponent();

                columns.OpenComponent<PropertyColumn<Translation, string>>(58);
                columns.AddComponentParameter(59, "Property", (Expression<Func<Translation, string>>)(x => x.LanguageId));
                columns.AddComponentParameter(60, "Title", (string)Loc["LanguageId"]);
                columns.AddComponentParameter(61, "Sortable", true);
                columns.CloseComponent();

                columns.OpenComponent<PropertyColumn<Translation, int>>(63);
                columns.AddComponentParameter(64, "Property", (Expression<Func<Translation, int>>)(x => x.StringCount));
                columns.AddComponentParameter(65, "Title", (string)Loc["StringCount"]);
                columns.AddComponentParameter(66, "Sortable", true);
                columns.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private Task OnSaved(Translation translation)
    {
        return Reload();
    }

    /// <summary>
    /// Synchronous despite returning Task, so the callbacks and OnInitializedAsync can await it. It
    /// loads every translation into a list and, when a search string is set, keeps rows whose Name
    /// or LanguageId contains it. The match is case-sensitive ordinal, and null properties never
    /// match. Example: a search for "fr" keeps LanguageId "fr-FR" but not "FR".
    /// </summary>
    Task Reload()
    {
        _items = Database.Get<Translation>().ToList();
        if (_searchString != null)
        {
            // Where is lazy. It runs each time the table enumerates _items and reads _searchString
            // at that moment, not when Reload ran.
            _items = _items.Where(x => 
                x.Name?.Contains(_searchString) == true
                || x.LanguageId?.Contains(_searchString) == true);
        }
        return Task.CompletedTask;
    }

    protected override async Task OnInitializedAsync()
    {
        // Task.Yield returns control so the first render shows the table in its loading state
        // before the database is read. When initialization finishes, Blazor renders again with
        // _loading cleared and the loaded items.
        _loading = true;
        await Task.Yield();
        await Reload();
        _loading = false;
    }
}
