/*
 * Renders the admin page for one middleware record, looked up by the numeric id in the route, or a
 * 404 result when no record has that id. Each parameter change runs Load, which keeps a Clone() of
 * the matching record, and that object is handed to a ResourcePage along with the edit form. The
 * form's save callback runs Load again, so the page shows what was stored.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Linq.Expressions;
using Universal.Server.Translations;
using PowerShellUniversal.Shared;

namespace PowerShellUniversal;

[Route("/admin/middleware/{Id:long}")]
public class MiddlewarePage : ComponentBase
{
    private PowerShellMiddleware? _middleware;

    [Inject] private IStringLocalizer<Resources> Loc { get; set; } = null!;
    [Inject] private IDatabase Database { get; set; } = null!;

    [Parameter]
    public long Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This is null both before the first Load and when no record has the requested Id, so both
        // cases render the not-found result.
        if (_middleware is null)
        {
            builder.OpenComponent<Result>(0);
            builder.AddComponentParameter(1, "Title", Loc["NotFound"].Value);
            builder.AddComponentParameter(2, "Status", ResultStatus.Http404);
            builder.CloseComponent();
            return;
        }

        var middleware = _middleware;
        builder.OpenComponent<ResourcePage<PowerShellMiddleware>>(3);
        builder.AddComponentParameter(4, "Title", middleware.Name);
        builder.AddComponentParameter(5, "SubTitle", middleware.Type.ToString());
        builder.AddComponentParameter(6, "Item", middleware);
        builder.AddComponentParameter(7, "Crumbs", new[]
        {
            new PageCrumb(Loc["Middleware"].Value, "./admin/middleware", null),
            new PageCrumb(middleware.Name, null, null)
        });
        // Passes the script property as an expression rather than its value, so the resource page
        // is told which member holds the script text.
        builder.AddComponentParameter(8, "ScriptProperty", (Expression<Func<PowerShellMiddleware, string>>)(x => x.ScriptBlock));
        builder.AddComponentParameter(9, "Permission", "platform.middleware");
        builder.AddComponentParameter(10, "ReadOnly", middleware.ReadOnly);
        builder.AddComponentParameter(11, "FormTemplate", (RenderFragment<PowerShellMiddleware>)(context => form =>
        {
            form.OpenComponent<MiddlewareForm>(12);
            form.AddComponentParameter(13, "Middleware", context);
            form.AddComponentParameter(14, "Edit", true);
            // Reloading after a save replaces _middleware, so the title, subtitle and read-only
            // flag are read again from the database.
            form.AddComponentParameter(15, "OnSaved", EventCallback.Factory.Create(this, Load));
            form.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        Load();
    }

    private void Load()
    {
        // FirstOrDefault yields null when no record matches, and the ?. then skips Clone, which
        // leaves the page in its not-found state.
        _middleware = Database.Get<PowerShellMiddleware>().FirstOrDefault(m => m.Id == Id)?.Clone();
    }
}
