/*
 * Decides whether a signed-in user may open an admin console page. GetPath turns a URI into a
 * decoded path relative to the app base, without query or fragment. HasAccessAsync grants access
 * when the user holds any permission derived from admin menu entries. Otherwise it falls back to
 * per-item read checks on script and job detail paths, which look the item up in the database.
 */
using System.Linq;
using System.Security.Claims;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Services;

namespace PowerShellUniversal
{
	internal static class AdminConsoleAccess
	{
		private const string ScriptDetailPrefix = "/admin/scripts/";
		private const string JobDetailPrefix = "/admin/jobs/";
		/// <summary>
		/// Built once from menu entries linking under "./admin". Each yields its resource joined
		/// with its own access, "view" and "read", so resource "scripts" with access "edit" gives
		/// scripts/edit, scripts/view and scripts/read, with duplicates dropped.
		/// </summary>
		private static readonly string[] Permissions = PinnedMenuCatalog.All
			.Where(item => item.RouterLink?.StartsWith("./admin", System.StringComparison.OrdinalIgnoreCase) == true)
			.SelectMany(item => new[] { item.Access, "view", "read" }.Select(access => item.Resource + "/" + access))
			.Distinct(System.StringComparer.Ordinal)
			.ToArray();

		public static string GetPath(Microsoft.AspNetCore.Components.NavigationManager navigationManager, string uri)
		{
			var absoluteUri = navigationManager.ToAbsoluteUri(uri).ToString();
			// A URI outside the app base gives an empty path, which matches neither detail prefix.
			if (!absoluteUri.StartsWith(navigationManager.BaseUri, System.StringComparison.OrdinalIgnoreCase))
				return string.Empty;

			var relativeUri = navigationManager.ToBaseRelativePath(absoluteUri)
				.Split('?', '#')[0];
			return "/" + System.Uri.UnescapeDataString(relativeUri);
		}

		public static async System.Threading.Tasks.Task<bool> HasAccessAsync(ClaimsPrincipal user, IPermissionHandler permissionHandler, IDatabase database, string path)
		{
			if (user.Identity?.IsAuthenticated != true)
				return false;

			foreach (var permission in Permissions)
			{
				if (await permissionHandler.IsAuthorized(user, permission, null))
					return true;
			}

			// The job check runs only when the script check returns false.
			return await CanReadScriptDetailAsync(user, permissionHandler, database, path) ||
				await CanReadJobDetailAsync(user, permissionHandler, database, path);
		}

		private static async System.Threading.Tasks.Task<bool> CanReadJobDetailAsync(ClaimsPrincipal user, IPermissionHandler permissionHandler, IDatabase database, string path)
		{
			if (path is null || !path.StartsWith(JobDetailPrefix, System.StringComparison.OrdinalIgnoreCase))
				return false;

			// Only the first segment after the prefix is the ID, so "/admin/jobs/42/output" looks
			// up job 42. A numeric ID is tried before a GUID.
			var jobIdText = path.Substring(JobDetailPrefix.Length).Split('/')[0];
			var jobs = database.GetTable<Job>();
			Job job;
			if (long.TryParse(jobIdText, out var jobId))
				job = await jobs.GetMinimalJobAsync(jobId);
			else if (System.Guid.TryParse(jobIdText, out var guid))
				job = await jobs.GetMinimalJobAsync(guid);
			else
				job = null;

			// A job with no read permission is denied.
			return !string.IsNullOrWhiteSpace(job?.ReadPermission) &&
				await permissionHandler.IsAuthorized(user, job.ReadPermission.Replace('\\', '/'), null);
		}

		private static async System.Threading.Tasks.Task<bool> CanReadScriptDetailAsync(ClaimsPrincipal user, IPermissionHandler permissionHandler, IDatabase database, string path)
		{
			if (path is null || !path.StartsWith(ScriptDetailPrefix, System.StringComparison.OrdinalIgnoreCase))
				return false;

			var scriptPath = path.Substring(ScriptDetailPrefix.Length).TrimEnd('/');
			var script = database.Scripts.GetScript(scriptPath);
			if (script is null || string.IsNullOrWhiteSpace(script.Resource))
				return false;

			// The script's resource read permission must pass, and so must its own read permission
			// when one is set.
			if (!await permissionHandler.IsAuthorized(user, script.Resource.Replace('\\', '/') + "/read", null))
				return false;

			return string.IsNullOrWhiteSpace(script.ReadPermission) ||
				await permissionHandler.IsAuthorized(user, script.ReadPermission.Replace('\\', '/'), null);
		}
	}
}
