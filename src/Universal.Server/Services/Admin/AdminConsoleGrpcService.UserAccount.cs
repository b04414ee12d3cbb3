/*
 * Handles the signed-in caller's own account over gRPC: password reset and checks for local
 * accounts, resolving the caller's group SID claims, listing, revealing and revoking the caller's
 * own app tokens, the menu icon list and the caller's jobs. Private helpers convert menu layouts
 * to and from their wire form, hash settings into a revision string and resolve a time zone id.
 * Each public RPC first gets the caller through GetEditorIdentityAsync, either directly or through
 * GetOwnTokenAsync, and scopes its work to that identity. Several endpoints read the first
 * Settings row for EnhancedAppTokenSecurity or HideAutomation.
 */
using System.Text;
using System.Text.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using Google.Protobuf.WellKnownTypes;
using System.Linq.Expressions;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using PowerShellUniversal.Authentication;
using Task = System.Threading.Tasks.Task;
using UniversalAutomation.Common.Interfaces;
using UniversalAutomation.ViewModels;
using Universal.Server.Translations;
using DateOnly = System.DateOnly;
using PowerShellUniversal;
using PowerShellUniversal.Windows;
using UniversalAutomation;
using DirectoryNotFoundException = System.IO.DirectoryNotFoundException;
using FileNotFoundException = System.IO.FileNotFoundException;

namespace Universal.Server.Services.Admin
{
    internal sealed partial class AdminConsoleGrpcService : Daldevel.PowerShellUniversal.Admin.V1.ConsoleService.ConsoleServiceBase
    {
        // Sets a new password for the signed-in (local) identity.
        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult> ResetUserPassword(
            Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest request, ServerCallContext context)
        {
            // The account comes from the call context, not the request, so a caller can only
            // change its own password, and only if it is a local account.
            var editor = await GetEditorIdentityAsync(context);
            if (!_identityService.IsLocalAccount(editor.Name))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            // An empty password is rejected before the match test, because two empty strings would
            // match. The checks run in order: match, then complexity, then ResetPassword with the
            // current password. A false result from ResetPassword is reported as
            // InvalidPasswordSpecified.
            if (string.IsNullOrEmpty(request.Password) || request.Password != request.VerifyPassword)
                throw AdminGrpc.Invalid("PasswordsDoNotMatch");
            if (!_identityService.ValidatePasswordComplexity(request.Password))
                throw AdminGrpc.Invalid("PasswordsNotComplexEnough");
            if (!_identityService.ResetPassword(editor.Name, request.CurrentPassword, request.Password))
                throw AdminGrpc.Invalid("InvalidPasswordSpecified");

            // The result carries no data; every failure above surfaces as an RpcException instead.
            return new Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult();
        }

        // Reports the password checks for the identity-settings form.
        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.UserPasswordValidation> ValidateUserPassword(
            Daldevel.PowerShellUniversal.Admin.V1.ResetUserPasswordRequest request, ServerCallContext context)
        {
            var editor = await GetEditorIdentityAsync(context);
            if (!_identityService.IsLocalAccount(editor.Name))
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            // Unlike ResetUserPassword, nothing is thrown for failed checks. Each one becomes a
            // flag the form can show. An empty new password gives PasswordComplex false without
            // calling the complexity check, and PasswordsMatch is true when both fields are empty.
            return new Daldevel.PowerShellUniversal.Admin.V1.UserPasswordValidation
            {
                CurrentPasswordValid = _identityService.ValidatePassword(editor.Name, request.CurrentPassword) != null,
                PasswordComplex = !string.IsNullOrEmpty(request.Password) && _identityService.ValidatePasswordComplexity(request.Password),
                PasswordsMatch = request.Password == request.VerifyPassword,
            };
        }

        // Resolves a group SID claim held by the caller to its display name.
        // Editor-gated; the group lookup runs on Windows only. Unresolvable SIDs
        // fail with GroupNotFound.
        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.UserClaimResolution> ResolveUserClaim(
            Daldevel.PowerShellUniversal.Admin.V1.UserClaimReference request, ServerCallContext context)
        {
            await GetEditorIdentityAsync(context);
            // Only a SID found among the caller's own GroupSid claims can be resolved, so lookups
            // stay within groups the claims already name.
            var available = context.GetHttpContext().User.HasClaim(ClaimTypes.GroupSid, request.Value);
            if (!available)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            // On other platforms this returns the same GroupNotFound status as a failed lookup, so
            // callers see one outcome.
            if (!OperatingSystem.IsWindows())
                throw new RpcException(new Status(StatusCode.NotFound, "GroupNotFound"));

            try
            {
                var group = GroupSearcher.SearchBySid(request.Value);
                // A SID with no matching group is returned unchanged. A found group yields "Name
                // (sid)", keeping the SID visible next to the name.
                return new Daldevel.PowerShellUniversal.Admin.V1.UserClaimResolution
                {
                    Value = group == null ? request.Value : $"{group.Name} ({request.Value})"
                };
            }
            catch (Exception ex) when (ex is System.DirectoryServices.AccountManagement.PrincipalException
                || ex is UnauthorizedAccessException
                || ex is PlatformNotSupportedException)
            {
                // Only these three exception types are mapped to NotFound; any other exception
                // propagates.
                throw new RpcException(new Status(StatusCode.NotFound, "GroupNotFound"));
            }
        }

        // Token reads and revocation are ownership-scoped (Identity.Id); reveal
        // is further gated by the enhanced app token security setting.

        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.UserTokensResponse> ListUserTokens(
            Daldevel.PowerShellUniversal.Admin.V1.UserTokensRequest request, ServerCallContext context)
        {
            var identity = await GetEditorIdentityAsync(context);
            // A PageSize of zero or less means 20, and larger values are capped at
            // AdminGrpc.MaximumPageSize. Pages below 1 are clamped to 1.
            var size = request.PageSize <= 0 ? 20 : Math.Min(request.PageSize, AdminGrpc.MaximumPageSize);
            var page = Math.Max(1, request.Page);
            // This keeps (page - 1) * size from overflowing int. With size 20, pages up to
            // 107374182 pass.
            if (page > int.MaxValue / size)
                throw AdminGrpc.Invalid("Invalid page.");

            // The callback builds the query and returns an already completed task, because all
            // work inside it is synchronous.
            return await _database.GetTable<AppToken>().QuerySingleAsync(query =>
            {
                // The owner filter is applied first, so search, ordering and the count only ever
                // see the caller's own tokens; revoked tokens are listed only on request.
                query = query.Where(tok => tok.Identity != null && tok.Identity.Id == identity.Id);
                if (!request.ShowRevoked)
                    query = query.Where(tok => !tok.Revoked);

                if (!string.IsNullOrWhiteSpace(request.Search))
                {
                    query = query.Where(tok =>
                        (tok.Description != null && tok.Description.Contains(request.Search)) || (tok.Role != null && tok.Role.Contains(request.Search)));
                }

                // Unknown or empty sort names fall back to Id order, so paging runs over a defined
                // order.
                query = request.Sort switch
                {
                    "Created" => request.Descending ? query.OrderByDescending(tok => tok.Created) : query.OrderBy(tok => tok.Created),
                    "Expiration" => request.Descending ? query.OrderByDescending(tok => tok.Expiration) : query.OrderBy(tok => tok.Expiration),
                    "LastUsed" => request.Descending ? query.OrderByDescending(tok => tok.LastUsed) : query.OrderBy(tok => tok.LastUsed),
                    "Role" => request.Descending ? query.OrderByDescending(tok => tok.Role) : query.OrderBy(tok => tok.Role),
                    _ => request.Descending ? query.OrderByDescending(tok => tok.Id) : query.OrderBy(tok => tok.Id)
                };

                // The count runs on the filtered query before paging, so TotalCount is the full
                // match count. Page 3 at size 20 skips 40 rows and takes the next 20. Copying is
                // allowed unless enhanced app token security is on.
                var response = new Daldevel.PowerShellUniversal.Admin.V1.UserTokensResponse
                {
                    TotalCount = query.Count(),
                    CanCopy = _database.GetTable<Settings>().FirstOrDefault()?.EnhancedAppTokenSecurity != true
                };
                // ToList runs the paged query before Select, so the protobuf mapping happens in
                // memory. Null strings become "" because protobuf string fields reject null.
                // Identity is the caller's name for every row, since the owner filter guarantees
                // it. A token with no LastUsed leaves that timestamp unset.
                response.Tokens.Add(query.Skip((page - 1) * size).Take(size).ToList().Select(token => new Daldevel.PowerShellUniversal.Admin.V1.UserToken
                {
                    Id = token.Id.ToString(),
                    Identity = identity.Name ?? "",
                    Description = token.Description ?? "",
                    Created = AdminGrpc.Timestamp(token.Created),
                    Expiration = AdminGrpc.Timestamp(token.Expiration),
                    Revoked = token.Revoked,
                    RevokedDate = AdminGrpc.Timestamp(token.RevokedDate),
                    LastUsed = token.LastUsed == null ? null : AdminGrpc.Timestamp(token.LastUsed.Value),
                    Role = token.Role ?? ""
                }));
                // The continuation is the next page number while rows before this page plus rows
                // returned stay below the total. For example, with total 45 and size 20, page 2
                // gives 40 < 45, so "3"; page 3 gives 45, so "". Here it is a page number, while
                // ListUserJobs uses a row offset.
                response.Page = new Daldevel.PowerShellUniversal.Admin.V1.PageInfo
                {
                    TotalCount = response.TotalCount,
                    TotalCountIsExact = true,
                    ContinuationToken = (page - 1) * size + response.Tokens.Count < response.TotalCount ? (page + 1).ToString() : "",
                };
                return Task.FromResult(response);
            });
        }

        /// <summary>
        /// Shared by GetUserTokenValue and RevokeUserToken. Id and owner are matched in one query,
        /// so another user's token and a missing one both end in the same NotFound.
        /// </summary>
        private async Task<AppToken> GetOwnTokenAsync(
            Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest request, ServerCallContext context)
        {
            var identity = await GetEditorIdentityAsync(context);
            var id = AdminGrpc.ParseId(request.Id, "id");
            return await _database.GetTable<AppToken>().FirstOrDefaultAsync(token =>
                token.Id == id && token.Identity != null && token.Identity.Id == identity.Id)
            ?? throw AdminGrpc.NotFound("Token");
        }

        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.UserTokenValue> GetUserTokenValue(
            Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest request, ServerCallContext context)
        {
            // The reveal check comes after the ownership lookup, so a token the caller doesn't own
            // fails with NotFound before the setting is read.
            var token = await GetOwnTokenAsync(request, context);
            // Ownership still enforced above; reveal only when enhanced app token
            // security is off.
            if (_database.GetTable<Settings>().FirstOrDefault()?.EnhancedAppTokenSecurity ?? false)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            // A token with no stored value returns TokenValueUnavailable rather than an empty
            // string.
            if (string.IsNullOrEmpty(token.Token))
                throw new RpcException(new Status(StatusCode.NotFound, "TokenValueUnavailable"));

            return new Daldevel.PowerShellUniversal.Admin.V1.UserTokenValue { Value = token.Token };
        }

        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult> RevokeUserToken(
            Daldevel.PowerShellUniversal.Admin.V1.UserTokenRequest request, ServerCallContext context)
        {
            var token = await GetOwnTokenAsync(request, context);
            // Revocation goes to IAppTokenService from the request's service scope, which receives
            // the entity loaded above.
            context.GetHttpContext().RequestServices.GetRequiredService<IAppTokenService>().Revoke(token);
            return new Daldevel.PowerShellUniversal.Admin.V1.UserSettingsResult();
        }

        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.UserMenuIcons> GetUserMenuIcons(
            Daldevel.PowerShellUniversal.Admin.V1.UserSettingsRequest request, ServerCallContext context)
        {
            // The returned identity is discarded; only the call itself matters here.
            await GetEditorIdentityAsync(context);

            var response = new Daldevel.PowerShellUniversal.Admin.V1.UserMenuIcons();
            // Builds one entry per name in MenuIconPicker.IconNames, in that order, each with its
            // path from AdminMenuIcons.
            response.Icons.Add(MenuIconPicker.IconNames.Select(name => new Daldevel.PowerShellUniversal.Admin.V1.UserMenuIcon
            {
                Name = name,
                Path = AdminMenuIcons.GetPath(name),
            }));
            return response;
        }

        public override async Task<Daldevel.PowerShellUniversal.Admin.V1.ListJobsResponse> ListUserJobs(
            Daldevel.PowerShellUniversal.Admin.V1.ListJobsRequest request, ServerCallContext context)
        {
            var identity = await GetEditorIdentityAsync(context);
            // Without a Settings row, the defaults of a new Settings decide HideAutomation.
            var settings = _database.GetTable<Settings>().FirstOrDefault() ?? new Settings();
            if (settings.HideAutomation)
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));

            var (skip, take) = AdminGrpc.Page(request.Page);
            // The caller's name and PSUPermission claim values go to the job service, which does
            // the filtering. Results come back newest Id first.
            var result = await _jobDataService.GetJobs(new JobPagedViewModel
            {
                Skip = skip,
                Take = take,
                Identity = identity.Name,
                Permissions = context.GetHttpContext().User.FindAll("PSUPermission").Select(claim => claim.Value).ToArray(),
                OrderBy = "Id",
                OrderDirection = OrderDirection.Descending,
            });
            // After the await, a request the client has cancelled stops here before the response
            // is built.
            context.CancellationToken.ThrowIfCancellationRequested();

            // A null Total is reported as 0 with TotalCountIsExact false. The continuation is the
            // next skip offset only when a full page came back. For example, skip 50 and take 25
            // with 25 rows gives "75". A short or null page ends paging.
            var response = new Daldevel.PowerShellUniversal.Admin.V1.ListJobsResponse
            {
                Page = new Daldevel.PowerShellUniversal.Admin.V1.PageInfo
                {
                    TotalCount = result.Total ?? 0,
                    TotalCountIsExact = result.Total.HasValue,
                    ContinuationToken = result.Page?.Count() == take ? (skip + take).ToString() : ""
                }
            };
            // A null page adds no jobs instead of failing.
            response.Jobs.Add((result.Page ?? Array.Empty<Job>()).Select(AdminJobGrpcService.Map));
            return response;
        }

        /// <summary>
        /// Null lists from the stored layout become empty. DefaultLabel is localized from the group
        /// key's section key, falling back to the "NewGroup" key when SectionLocKey returns null.
        /// IconPath comes from IconFor, which receives the whole group rather than just its Icon.
        /// </summary>
        private Daldevel.PowerShellUniversal.Admin.V1.UserMenuLayout MapUserMenu(MenuLayout layout)
        {
            var response = new Daldevel.PowerShellUniversal.Admin.V1.UserMenuLayout();
            response.Top.Add(layout.Top ?? new List<string>());
            response.Hidden.Add(layout.Hidden ?? new List<string>());
            response.Groups.Add((layout.Groups ?? new List<MenuGroup>()).Select(group =>
                new Daldevel.PowerShellUniversal.Admin.V1.UserMenuGroup
                {
                    Key = group.Key ?? "",
                    Label = group.Label ?? "",
                    DefaultLabel = _localizer[MenuLayouts.SectionLocKey(group.Key ?? "") ?? "NewGroup"],
                    Icon = group.Icon ?? "",
                    IconPath = AdminMenuIcons.GetPath(MenuLayouts.IconFor(group)),
                    Items = { group.Items ?? new List<string>() },
                }));
            return response;
        }

        private static MenuLayout ReadUserMenu(Daldevel.PowerShellUniversal.Admin.V1.UserMenuLayout value)
        {
            // Every validation failure in this method, including a null layout or more than 100
            // groups, uses the same RequiredFields error.
            if (value == null || value.Groups.Count > 100)
                throw AdminGrpc.Invalid("RequiredFields");

            // Both sets ignore case, so two keys or items differing only in case count as
            // duplicates.
            var groupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var placedItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in value.Groups)
            {
                // A group key must be non-blank, at most 80 characters and unique. The label's
                // length is checked before trimming. An icon, if given, must be one of the
                // picker's names.
                if (string.IsNullOrWhiteSpace(group.Key) || group.Key.Length > 80 || !groupKeys.Add(group.Key)
                    || group.Label.Length > 40
                    || (group.Icon.Length > 0 && !MenuIconPicker.IconNames.Contains(group.Icon)))
                    throw AdminGrpc.Invalid("RequiredFields");
            }

            // Items from Top, every group and Hidden are checked as one sequence. Each must exist
            // in PinnedMenuCatalog and appear only once across all three, so an item both pinned
            // on top and inside a group is rejected.
            foreach (var item in value.Top.Concat(value.Groups.SelectMany(group => group.Items)).Concat(value.Hidden))
            {
                if (!PinnedMenuCatalog.TryGetDefinition(item, out _) || !placedItems.Add(item))
                    throw AdminGrpc.Invalid("RequiredFields");
            }

            // Blank labels and icons are stored as null and labels are trimmed before the layout
            // passes through MenuLayouts.Resolve.
            return MenuLayouts.Resolve(new IdentitySettings
            {
                MenuLayout = new MenuLayout
                {
                    Top = value.Top.ToList(),
                    Hidden = value.Hidden.ToList(),
                    Groups = value.Groups.Select(group => new MenuGroup
                    {
                        Key = group.Key,
                        Label = string.IsNullOrWhiteSpace(group.Label) ? null : group.Label.Trim(),
                        Icon = string.IsNullOrWhiteSpace(group.Icon) ? null : group.Icon,
                        Items = group.Items.ToList(),
                    }).ToList(),
                },
            });
        }

        /// <summary>
        /// The revision is the uppercase hex SHA-256 of these five values serialized as JSON, with
        /// the layout resolved first. Changing any of them, or their order here, changes the
        /// revision; other settings fields don't affect it.
        /// </summary>
        private static string UserSettingsRevision(IdentitySettings settings) => Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                AppCodeByDefault = settings.AppCodeByDefault,
                ShowGetStarted = settings.ShowGetStarted,
                PageSize = settings.PageSize,
                UseWasmAdminConsole = settings.UseWasmAdminConsole,
                MenuLayout = MenuLayouts.Resolve(settings),
            }))));

        private static TimeZoneInfo ResolveUserTimeZone(string id)
        {
            // A blank id falls back to the server's local time zone.
            if (string.IsNullOrWhiteSpace(id))
                return TimeZoneInfo.Local;

            // An id the system doesn't know is rejected rather than replaced with a default.
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone))
                throw AdminGrpc.Invalid("Invalid time zone.");

            return timeZone;
        }
    }
}
