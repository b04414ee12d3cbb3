/*
 * Pages through scripts for a listing. The table's QueryAsync hands a queryable of scripts to the
 * lambda, which drops duplicate paths and then narrows by search text (optionally widened by
 * content matches), test files, folder, permissions and tags. It then applies sorting, counts the
 * result and slices out one page. Filters stack in that fixed order, and the count is taken after
 * all of them but before paging, so TotalCount reflects every matching script.
 */
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class ScriptTableExtensions
    {
        /// <summary>
        /// contentMatches holds full paths whose contents matched the search; it is consulted only
        /// when SearchText is non-empty.
        /// </summary>
        public static async Task<QueryResult<Script>> QueryAsync(this ITable<Script> table, TableQueryModel model,
            Folder selectedFolder, bool folderView, bool showTests, Tag[] selectedTags,
            IEnumerable<string> permissions, IReadOnlySet<string>? contentMatches = null)
        {
            var result = await table.QueryAsync(async m =>
            {
                // Yield to ensure true async execution. QueryAsync is async by contract
                // and callers may await it expecting asynchronous behavior.
                await Task.Yield();
                var searchString = model.SearchText;

                // fix multiple with same path
                m = m.GroupBy(x => x.FullPath).Select(g => g.First()).ToList().AsQueryable();

                if (StringExtensions.IsNotNullOrEmpty(model.SearchText))
                {
                    // Search by name, path, description or environment; when content matches
                    // are provided, scripts whose content matched are included as well.
                    m = m.Where(x =>
                        x.Name.ContainsIgnoreCase(searchString) ||
                        x.FullPath.ContainsIgnoreCase(searchString) ||
                        x.Description.ContainsIgnoreCase(searchString) ||
                        x.Environment.ContainsIgnoreCase(searchString) ||
                        (contentMatches != null && x.FullPath != null && contentMatches.Contains(x.FullPath)));
                }

                if (!showTests)
                {
                    m = m.Where(x => !FileUtilities.IsTestFilePath(x.FullPath));
                }

                if (selectedFolder is not null)
                {
                    // While searching, the selected folder and all its subfolders are included;
                    // otherwise only scripts directly in that folder are kept.
                    if (StringExtensions.IsNotNullOrEmpty(model.SearchText))
                    {
                        // Both separators are tried, so "Reports" matches "Reports/Daily" and
                        // "Reports\Daily", while the trailing separator keeps "ReportsOld" out.
                        var folderPrefix = $"{selectedFolder.Path}{Path.DirectorySeparatorChar}";
                        var folderPrefixAlt = $"{selectedFolder.Path}/";
                        m = m.Where(x =>
                            x.FolderPath.EqualsIgnoreCase(selectedFolder.Path) ||
                            x.FolderPath.StartsWithIgnoreCase(folderPrefix) ||
                            x.FolderPath.StartsWithIgnoreCase(folderPrefixAlt));
                    }
                    else
                    {
                        m = m.Where(x => x.FolderPath.EqualsIgnoreCase(selectedFolder.Path));
                    }
                }

                if (selectedFolder is null && folderView)
                {
                    // With folder view on and no folder chosen, only root-level scripts (empty
                    // FolderPath) are shown.
                    m = m.Where(x => x.FolderPath == string.Empty);
                }

                if (permissions is not null)
                {
                    // A script passes only if some permission matches its path-based read
                    // permission; for example, FullPath "Ops\a.ps1" gives
                    // "automation.scripts.Ops/a.ps1/read". When ReadPermission is non-blank, some
                    // permission must also match that. An empty permission list hides every
                    // script, and a null list skips the check.
                    m = m.Where(x => permissions.Any(p => PermissionPattern.IsMatch($"automation.scripts.{x.FullPath}/read".Replace('\\', '/'), p, null)) && (x.ReadPermission == null || x.ReadPermission.Trim() == "" || permissions.Any(p => PermissionPattern.IsMatch(x.ReadPermission.Replace('\\', '/'), p, null))));
                }

                if (selectedTags is not null && selectedTags.Any())
                {
                    // A script qualifies when any of its tags shares a name with any selected tag.
                    m = m.Where(x => x.Tag.Any(t => selectedTags.Any(s => s.Name == t)));
                }

                if (model.SortModel is not null)
                {
                    // Each entry calls OrderBy rather than ThenBy, so a later entry replaces the
                    // earlier ordering and the last non-None entry decides the order; unknown
                    // field names are ignored.
                    foreach (var item in model.SortModel.Where(x => x.Direction != OrderDirection.None))
                    {
                        if (item.Direction == OrderDirection.Ascending)
                        {
                            switch (item.FieldName)
                            {
                                case nameof(Script.Name):
                                    m = m.OrderBy(x => x.Name);
                                    break;
                                case nameof(Script.FullPath):
                                    m = m.OrderBy(x => x.FullPath);
                                    break;
                                case nameof(Script.Description):
                                    m = m.OrderBy(x => x.Description);
                                    break;
                                case nameof(Script.Environment):
                                    m = m.OrderBy(x => x.Environment);
                                    break;
                            }
                        }
                        else
                        {
                            switch (item.FieldName)
                            {
                                case nameof(Script.Name):
                                    m = m.OrderByDescending(x => x.Name);
                                    break;
                                case nameof(Script.FullPath):
                                    m = m.OrderByDescending(x => x.FullPath);
                                    break;
                                case nameof(Script.Description):
                                    m = m.OrderByDescending(x => x.Description);
                                    break;
                                case nameof(Script.Environment):
                                    m = m.OrderByDescending(x => x.Environment);
                                    break;
                            }
                        }
                    }
                }

                var totalCount = m.Count();

                // PageIndex is zero-based: PageIndex 2 with PageSize 25 skips 50 scripts and
                // returns up to 25.
                var items = m.Skip(model.PageIndex * model.PageSize)
                    .Take(model.PageSize).ToList();

                return new QueryResult<Script>
                {
                    Items = items,
                    TotalCount = totalCount
                };
            });

            return result;
        }
    }
}
