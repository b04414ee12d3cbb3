/*
 * Builds the admin navigation for one user. The user's menu layout supplies item keys for the top
 * rail, for each group and for the settings slot. Each key is looked up in the pinned catalog,
 * filtered by feature switches and authorization, and turned into a labeled item with icon
 * geometry. Keys that don't resolve or are hidden are dropped without error, but every group in
 * the layout is still emitted, even one whose items all drop out. Authorization goes through the
 * caller's callback, which can be awaited several times for a single key.
 */
using System.Security.Claims;
using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.Localization;
using PowerShellUniversal;

namespace Universal.Server.Services.Admin;

/// <summary>Composes and authorizes the user's rail language with the license-independent catalog.</summary>
internal static class AdminMenuProjection
{
    internal static async Task<AdminNavigation> BuildAsync(
        Settings settings,
        IdentitySettings? userSettings,
        bool licensed,
        IStringLocalizer localizer,
        Func<PinnedMenuItemDefinition, Task<bool>> isAuthorized)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(localizer);
        ArgumentNullException.ThrowIfNull(isAuthorized);

        // The layout may leave Top, Groups or a group's Items null, and each loop below treats
        // null as empty.
        var layout = MenuLayouts.Resolve(userSettings);
        var response = new AdminNavigation();

        async Task<AdminMenuItem?> Resolve(string key)
        {
            if (!PinnedMenuCatalog.TryGetDefinition(key, out var definition) ||
                definition.RouterLink is null ||
                !VisibleForFeatures(definition))
            {
                return null;
            }

            // Only the home entry is redirected, and only when the user's settings explicitly ask
            // for the get-started page. A null userSettings keeps the catalog link.
            var path = definition is { Key: "home" } && userSettings?.ShowGetStarted == true
                ? "./admin/get-started"
                : definition.RouterLink;

            // An item the user cannot open directly survives only if it owns a tab group. Its path
            // then becomes the link of the first visible tab, in catalog order, that the user may
            // open. If no such tab exists, the item is dropped.
            if (!await isAuthorized(definition))
            {
                if (definition.OwnsTabGroup is null)
                {
                    return null;
                }

                path = string.Empty;
                foreach (var tab in PinnedMenuCatalog.TabsFor(definition).Where(VisibleForFeatures))
                {
                    if (await isAuthorized(tab))
                    {
                        path = tab.RouterLink ?? string.Empty;
                        break;
                    }
                }

                if (path.Length == 0)
                {
                    return null;
                }
            }

            // An item that needs a license, shown on an unlicensed server, keeps its key and path
            // but shows the lock icon instead. GetPath throws if the chosen icon name is missing
            // from the icon library, so an unknown icon fails the whole build.
            return new AdminMenuItem
            {
                Key = definition.Key,
                Label = definition.TabGroup is null
                    ? localizer[definition.LocKey ?? definition.Label]
                    : PageLabels.Qualified(definition, localizer),
                Path = path,
                IconPath = AdminMenuIcons.GetPath(
                    definition.RequiresLicense && !licensed ? AntDesign.IconType.Outline.Lock : definition.Icon),
                RequiresLicense = definition.RequiresLicense,
                Licensed = licensed
            };
        }

        foreach (var top in layout.Top ?? [])
        {
            if (await Resolve(top) is { } item) response.Top.Add(item);
        }

        foreach (var group in layout.Groups ?? [])
        {
            var items = new List<AdminMenuItem>();
            foreach (var itemKey in group.Items ?? [])
            {
                if (await Resolve(itemKey) is { } item) items.Add(item);
            }

            // A null group label is localized from the section key, or from "NewGroup" when the
            // key has no section entry.
            var projected = new AdminMenuGroup
            {
                Key = group.Key ?? string.Empty,
                Label = group.Label ?? localizer[MenuLayouts.SectionLocKey(group.Key ?? string.Empty) ?? "NewGroup"],
                IconPath = AdminMenuIcons.GetPath(MenuLayouts.IconFor(group))
            };
            projected.Items.AddRange(items);
            response.Groups.Add(projected);
        }

        // Settings stays null when the "settings" key does not resolve, is hidden by a feature
        // switch, or is not authorized.
        response.Settings = await Resolve("settings");
        return response;

        // Each Hide flag on a definition only matters when the matching server switch is on. For
        // example, a definition with HideWhenApiFeaturesHidden set stays visible until
        // settings.HideApi is true, and one with no flags set is always visible.
        bool VisibleForFeatures(PinnedMenuItemDefinition definition) =>
            (!definition.HideWhenAppFeaturesHidden || !settings.HideDashboard) &&
            (!definition.HideWhenAutomationFeaturesHidden || !settings.HideAutomation) &&
            (!definition.HideWhenApiFeaturesHidden || !settings.HideApi) &&
            (!definition.HideWhenAiFeaturesHidden ||
                !settings.DisabledFeatures.HasFlag(Features.Intelligence));
    }
}
