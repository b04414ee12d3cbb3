/*
 * Derives per-item values for the admin management gRPC service: a revision fingerprint, search
 * text, sort keys, a server count, cache timestamps and the set of editable field names for each
 * kind. Revision turns a domain model into JSON from a chosen set of its properties and hashes it,
 * reading portal XAML and PowerShell content from the mapped ManagementItem that comes with it.
 * SearchValues and SortValue read only the mapped item. Revision, SortValue and EditableFields
 * throw AdminGrpc.Invalid("RequiredFields") when the model type, field name or kind has no case.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Daldevel.PowerShellUniversal.Admin.V1;
using PowerShellUniversal;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;
using AppToken = PowerShellUniversal.AppToken;
using Computer = PowerShellUniversal.Computer;
using ComputerGroup = PowerShellUniversal.ComputerGroup;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Identity = PowerShellUniversal.Identity;
using Permission = PowerShellUniversal.Permission;
using PortalComponent = PowerShellUniversal.PortalComponent;
using PortalPage = PowerShellUniversal.PortalPage;
using PublishedFolder = PowerShellUniversal.PublishedFolder;
using Role = PowerShellUniversal.Role;
using Trigger = PowerShellUniversal.Trigger;
using Vault = PowerShellUniversal.Vault;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
	/// <summary>
	/// The model is tested against each known type in turn, and the first match picks what is
	/// serialized. The result is the uppercase hex of a SHA-256 over the UTF-8 JSON, so it is
	/// always 64 characters long. A change to any serialized property changes it, and properties
	/// left out of a projection never do.
	/// </summary>
	private static string Revision(object model, ManagementItem mapped)
	{
		object value = model;
		string serialized;
		if (!(value is ExecutionEnvironment executionEnvironment))
		{
			if (!(value is PortalPage page))
			{
				if (!(value is PortalComponent component))
				{
					if (!(value is PortalResource resource))
					{
						if (!(value is Tag tag))
						{
							if (!(value is Trigger trigger))
							{
								if (!(value is Role role))
								{
									if (!(value is Identity identity))
									{
										if (!(value is ChildProcess process))
										{
											if (!(value is Permission permission))
											{
												if (!(value is Vault vault))
												{
													if (!(value is AppToken token))
													{
														if (!(value is Computer computer))
														{
															if (!(value is ComputerGroup computerGroup))
															{
																if (!(value is PublishedFolder publishedFolder))
																{
																	if (!(value is CacheItem cacheItem))
																	{
																		if (!(value is RateLimitRule rateLimit))
																		{
																			if (!(value is EndpointDocumentation endpointDocumentation))
																			{
																				if (!(value is PowerShellMiddleware middleware))
																				{
																					// Reached only when the model matched none of the
																					// types above.
																					throw AdminGrpc.Invalid("RequiredFields");
																				}
																				// Anonymous projections fix which properties count
																				// toward the revision, and JSON property names
																				// follow the projected member names.
																				serialized = JsonSerializer.Serialize(new { middleware.Id, middleware.Name, middleware.Type, middleware.Order, middleware.Timeout, middleware.ScriptBlock, middleware.ReadOnly, middleware.Module, middleware.SourceModule, middleware.SourceModuleBase, middleware.Command });
																			}
																			else
																			{
																				serialized = JsonSerializer.Serialize(new { endpointDocumentation.Id, endpointDocumentation.Name, endpointDocumentation.Description, endpointDocumentation.Url, endpointDocumentation.Authentication, endpointDocumentation.Role, endpointDocumentation.Definition, endpointDocumentation.Version, endpointDocumentation.ContactName, endpointDocumentation.ContactEmail, endpointDocumentation.ContactUrl, endpointDocumentation.LicenseName, endpointDocumentation.LicenseUrl, endpointDocumentation.TermsOfServiceUrl, endpointDocumentation.ReadOnly, endpointDocumentation.Module, endpointDocumentation.SourceModule, endpointDocumentation.SourceModuleBase, endpointDocumentation.Command });
																			}
																		}
																		else
																		{
																			serialized = JsonSerializer.Serialize(new { rateLimit.Id, rateLimit.Name, rateLimit.Endpoint, rateLimit.Period, rateLimit.Limit, rateLimit.ReadOnly, rateLimit.Module, rateLimit.SourceModule, rateLimit.SourceModuleBase, rateLimit.Command });
																		}
																	}
																	else
																	{
																		serialized = JsonSerializer.Serialize(new { cacheItem.Key, cacheItem.Size, cacheItem.Persist, cacheItem.Created, cacheItem.Updated, cacheItem.AbsoluteExpiration, cacheItem.SlidingExpiration, cacheItem.AbsoluteExpirationRelativeToNow });
																	}
																}
																else
																{
																	serialized = JsonSerializer.Serialize(publishedFolder);
																}
															}
															else
															{
																serialized = JsonSerializer.Serialize(computerGroup);
															}
														}
														else
														{
															// A null Tags collection becomes an empty sequence,
															// so it serializes as [] rather than null, and each
															// tag is cut down to four properties.
															serialized = JsonSerializer.Serialize(new { computer.Id, computer.Name, computer.Version, computer.Type, computer.Status, computer.Maintenance, computer.ReadOnly, Tags = (computer.Tags ?? []).Select((ComputerTag computerTag) => new { computerTag.Id, computerTag.Name, computerTag.Value, computerTag.Static }) });
														}
													}
													else
													{
														// Only the linked identity's Id is hashed, not the
														// whole identity object, and it is null when there
														// is no identity.
														serialized = JsonSerializer.Serialize(new { token.Id, IdentityId = token.Identity?.Id, token.Description, token.Created, token.Expiration, token.Role, token.Revoked, token.RevokedDate });
													}
												}
												else
												{
													serialized = JsonSerializer.Serialize(new { vault.Id, vault.Name, vault.Type, vault.Description, vault.VaultUri, vault.AuthenticationType, vault.TenantId, vault.ClientId, vault.ClientSecretVariable, vault.ManagedIdentityClientId, vault.ReadOnly, vault.Module, vault.SourceModule, vault.SourceModuleBase, vault.Command });
												}
											}
											else
											{
												// As with tokens, the permission's identity appears
												// only as its Id.
												serialized = JsonSerializer.Serialize(new { permission.Id, IdentityId = permission.Identity?.Id, permission.Role, permission.Identifier, permission.Resource });
											}
										}
										else
										{
											serialized = JsonSerializer.Serialize(process);
										}
									}
									else
									{
										serialized = JsonSerializer.Serialize(new { identity.Id, identity.Name, identity.RoleName, identity.CredentialVault, identity.PasswordLastSet });
									}
								}
								else
								{
									serialized = JsonSerializer.Serialize(role);
								}
							}
							else
							{
								serialized = JsonSerializer.Serialize(trigger);
							}
						}
						else
						{
							serialized = JsonSerializer.Serialize(tag);
						}
					}
					else
					{
						serialized = JsonSerializer.Serialize(new { resource.Title, resource.Description, resource.Tag, resource.Link, resource.Roles, resource.Tags });
					}
				}
				else
				{
					// For Avalonia components RazorFile is empty and PowerShellFile comes from the
					// mapped widget. Other types read both files through ReadPortalFile using the
					// stored path and content. XamlContent always comes from the mapped widget, or
					// "" when it has none.
					serialized = JsonSerializer.Serialize(new { component.Id, component.Name, component.Description, component.RazorContent, component.PowerShellContent, component.Type, RazorFile = (component.Type == PortalContentType.Avalonia) ? "" : ReadPortalFile(component.RazorPath, component.RazorContent), XamlContent = mapped.PortalWidget?.XamlContent ?? "", PowerShellFile = (component.Type != PortalContentType.Avalonia) ? ReadPortalFile(component.PowerShellPath, component.PowerShellContent) : (mapped.PortalWidget?.PowershellContent ?? ""), component.AvailableInBranch, component.ReadOnly, component.Module, component.SourceModule, component.SourceModuleBase, component.Command });
				}
			}
			else
			{
				// XAML and PowerShell content come from the mapped page, with "" when it is
				// absent. A null component list becomes empty, and each widget is projected with
				// its layout and its properties.
				serialized = JsonSerializer.Serialize(new { page.Id, page.Name, page.Description, page.Authenticated, page.Role, page.Tags, page.Type, XamlContent = mapped.PortalPage?.XamlContent ?? "", PowershellContent = mapped.PortalPage?.PowershellContent ?? "", page.AvailableInBranch, page.ReadOnly, page.Module, page.SourceModule, page.SourceModuleBase, page.Command, Components = from widget in (page.Component ?? [])
								select new { widget.Name, widget.Row, widget.Column, widget.Width, widget.Height, widget.Offset, Properties = from property in (widget.Properties ?? [])
										select new { property.Name, property.Type, property.Value } } });
			}
		}
		else
		{
			serialized = JsonSerializer.Serialize(executionEnvironment);
		}
		// Example: any JSON string hashes to 32 bytes, and ToHexString writes that as 64 uppercase
		// hex digits.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serialized)));
	}

	/// <summary>
	/// Returns the strings a text search is matched against, chosen by the item's kind.
	/// Resource.Name is always first. Kinds without a case of their own add Description as well.
	/// </summary>
	private static IEnumerable<string> SearchValues(ManagementItem item)
	{
		IEnumerable<string> values;
		switch (item.Kind)
		{
		case ManagementKind.Processes:
			// Processes can also be found by their arguments and the computer they run on.
			values = [item.Resource.Name, item.Process.Arguments, item.Process.Computer];
			break;
		case ManagementKind.Triggers:
			values = [item.Resource.Name, item.Trigger.Script, item.Trigger.Environment];
			break;
		case ManagementKind.Identities:
			values = [item.Resource.Name];
			break;
		case ManagementKind.Computers:
			values = [item.Resource.Name, item.Computer.Version];
			break;
		case ManagementKind.PublishedFolders:
			values = [item.Resource.Name, item.PublishedFolder.Path, item.PublishedFolder.RequestPath];
			break;
		case ManagementKind.Cache:
			values = [item.Resource.Name];
			break;
		case ManagementKind.Vaults:
			values = [item.Resource.Name];
			break;
		case ManagementKind.RateLimits:
			values = [item.Resource.Name, item.RateLimit.Method, item.RateLimit.Url];
			break;
		case ManagementKind.ApiDocumentation:
			// API documentation is searchable by its URL and its description.
			values = [item.Resource.Name, item.ApiDocumentation.Url, item.Description];
			break;
		case ManagementKind.Middleware:
			values = [item.Resource.Name, item.Middleware.Type];
			break;
		default:
			values = [item.Resource.Name, item.Description];
			break;
		}
		return values;
	}

	/// <summary>
	/// Maps a sort field name to a comparable value. Matching is case-sensitive, so "name" hits the
	/// default and throws. Most fields need a specific sub-object on the item and throw when it is
	/// null, so sorting a mixed list by, say, "Order" fails unless every item carries Middleware.
	/// </summary>
	private static IComparable SortValue(ManagementItem item, string field)
	{
		IComparable result;
		switch (field)
		{
		// "Name" and "Title" both sort by the resource name.
		case "Name":
			result = item.Resource.Name;
			break;
		case "Title":
			result = item.Resource.Name;
			break;
		case "Type":
			// The sources are checked in order: portal resource, then vault, then middleware.
			if (item.PortalResource != null)
			{
				result = item.PortalResource.Type;
			}
			else if (item.Vault != null)
			{
				result = item.Vault.Type;
			}
			else
			{
				if (item.Middleware == null)
				{
					throw AdminGrpc.Invalid("RequiredFields");
				}
				// The middleware type string is parsed to MiddlewareType, so items sort in enum
				// order rather than alphabetically. A string that names no member makes Enum.Parse
				// throw.
				result = Enum.Parse<MiddlewareType>(item.Middleware.Type);
			}
			break;
		case "Order":
			if (item.Middleware == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Middleware.Order;
			break;
		case "Timeout":
			if (item.Middleware == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Middleware.Timeout;
			break;
		case "ModuleName":
			if (item.Vault == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Vault.ModuleName;
			break;
		case "VaultUri":
			if (item.Vault == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Vault.VaultUri;
			break;
		case "DisplayInPortal":
			if (item.Tag == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Tag.DisplayInPortal;
			break;
		case "TriggerScript":
			if (item.Trigger == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Trigger.Script;
			break;
		case "EventType":
			if (item.Trigger == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			// As with middleware type, EventType items sort by enum value, and an unknown name
			// throws.
			result = Enum.Parse<EventType>(item.Trigger.EventType);
			break;
		case "Dashboard":
			if (item.Trigger == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Trigger.Dashboard;
			break;
		case "Environment":
			// A trigger's environment is used first, and a process's environment only when there
			// is no trigger.
			if (item.Trigger != null)
			{
				result = item.Trigger.Environment;
			}
			else
			{
				if (item.Process == null)
				{
					throw AdminGrpc.Invalid("RequiredFields");
				}
				result = item.Process.Environment;
			}
			break;
		case "RoleName":
			if (item.Identity == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			// Roles are joined into one string and compared as text. For example, roles Admin and
			// Reader give "Admin,Reader".
			result = string.Join(",", item.Identity.Roles);
			break;
		case "LocalAccount":
			if (item.Identity == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Identity.LocalAccount;
			break;
		case "Computer":
			if (item.Process == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Process.Computer;
			break;
		case "ProcessId":
			if (item.Process == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Process.ProcessId;
			break;
		case "Description":
			result = item.Description;
			break;
		case "ProcessName":
			result = item.Resource.Name;
			break;
		case "ProcessArgs":
			if (item.Process == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Process.Arguments;
			break;
		case "ProcessUser":
			if (item.Process == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Process.User;
			break;
		case "Memory":
			if (item.Process == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Process.Memory;
			break;
		case "Version":
			if (item.Computer == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Computer.Version;
			break;
		case "Status":
			if (item.Computer == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Computer.Status;
			break;
		case "Path":
			if (item.PublishedFolder == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.PublishedFolder.Path;
			break;
		case "RequestPath":
			if (item.PublishedFolder == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.PublishedFolder.RequestPath;
			break;
		case "Authentication":
			// Published folder authentication is used first, with API documentation as the
			// fallback.
			if (item.PublishedFolder != null)
			{
				result = item.PublishedFolder.Authentication;
			}
			else
			{
				if (item.ApiDocumentation == null)
				{
					throw AdminGrpc.Invalid("RequiredFields");
				}
				result = item.ApiDocumentation.Authentication;
			}
			break;
		case "Key":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			// Cache items sort by resource name, but the key is accepted only when Cache is
			// present.
			result = item.Resource.Name;
			break;
		case "Size":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Cache.Size;
			break;
		case "Persist":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Cache.Persist;
			break;
		case "Created":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			// A missing timestamp becomes DateTime.MinValue, so unset entries sort first when
			// ascending.
			result = item.Cache.Created?.ToDateTime() ?? DateTime.MinValue;
			break;
		case "Updated":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Cache.Updated?.ToDateTime() ?? DateTime.MinValue;
			break;
		case "LastRead":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Cache.LastRead?.ToDateTime() ?? DateTime.MinValue;
			break;
		case "AbsoluteExpiration":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			// The three expiration fields read Expiration, SlidingExpiration and
			// RelativeExpiration from the cache sub-object.
			result = item.Cache.Expiration;
			break;
		case "SlidingExpiration":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Cache.SlidingExpiration;
			break;
		case "AbsoluteExpirationRelativeToNow":
			if (item.Cache == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.Cache.RelativeExpiration;
			break;
		case "Method":
			if (item.RateLimit == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.RateLimit.Method;
			break;
		case "Url":
			// A rate limit's URL is preferred, and API documentation's URL is used only when
			// RateLimit is null.
			if (item.RateLimit == null)
			{
				if (item.ApiDocumentation == null)
				{
					throw AdminGrpc.Invalid("RequiredFields");
				}
				result = item.ApiDocumentation.Url;
			}
			else
			{
				result = item.RateLimit.Url;
			}
			break;
		case "Limit":
			if (item.RateLimit == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			result = item.RateLimit.Limit;
			break;
		case "Period":
			if (item.RateLimit == null)
			{
				throw AdminGrpc.Invalid("RequiredFields");
			}
			// Sorting by "Period" uses the numeric PeriodSeconds value.
			result = item.RateLimit.PeriodSeconds;
			break;
		default:
			throw AdminGrpc.Invalid("RequiredFields");
		}
		return result;
	}

	/// <summary>
	/// Counts the records returned by database.Get&lt;Computer&gt;() whose Type is Server.
	/// </summary>
	private int ServerCount()
	{
		return database.Get<Computer>().Count((Computer item) => item.Type == ComputerType.Server);
	}

	/// <summary>
	/// Any value not later than one day after DateTime.MinValue counts as unset and yields null.
	/// DateTime.MinValue itself and a value exactly one day after it both return null, while
	/// anything later is converted by AdminGrpc.Timestamp.
	/// </summary>
	private static Timestamp? CacheTimestamp(DateTime value)
	{
		if (!(value > DateTime.MinValue.AddDays(1.0)))
		{
			return null;
		}
		return AdminGrpc.Timestamp(value);
	}

	/// <summary>
	/// Returns the snake_case field names a caller may edit for a kind. Comparison is ordinal, so
	/// names must match exactly, including case. Kinds with no case here, such as Processes or
	/// Cache, throw.
	/// </summary>
	private static HashSet<string> EditableFields(ManagementKind kind)
	{
		IEnumerable<string> fields;
		switch (kind)
		{
		case ManagementKind.Environments:
			fields = ["type", "powershell_version", "virtual", "minimal", "disabled", "path", "arguments", "container_image_url", "container_image_tag", "container_pull", "modules", "variables", "module_paths", "disable_implicit_win_compat", "max_runspaces", "saturation_threshold", "saturation_duration", "max_virtual_memory", "persistent_runspace", "startup_scripts", "process_startup_script", "credential", "verb", "recycle_schedule"];
			break;
		case ManagementKind.Tags:
			fields = ["color", "font_color", "icon", "display_in_portal", "roles"];
			break;
		case ManagementKind.Triggers:
			fields = ["script", "event_type", "environment", "computer", "dashboard", "scripts", "delay", "archive_job_after_completion", "parameters"];
			break;
		case ManagementKind.Roles:
			fields = ["claim_type", "claim_value", "default_route", "priority", "permissions", "child_roles", "policy"];
			break;
		case ManagementKind.Identities:
			fields = ["roles", "local_account", "vault", "password"];
			break;
		case ManagementKind.Vaults:
			fields = ["vault_uri", "authentication_type", "tenant_id", "client_id", "client_secret_variable", "managed_identity_client_id"];
			break;
		case ManagementKind.RateLimits:
			fields = ["method", "url", "limit", "period_seconds"];
			break;
		case ManagementKind.ApiDocumentation:
			fields = ["url", "authentication", "roles", "definition", "version", "contact_name", "contact_email", "contact_url", "license_name", "license_url", "terms_of_service_url"];
			break;
		case ManagementKind.Computers:
			// Computers list no fields of their own, so the final set holds only "name".
			fields = [];
			break;
		case ManagementKind.ComputerGroups:
			fields = ["tags"];
			break;
		case ManagementKind.PublishedFolders:
			fields = ["path", "request_path", "authentication", "default_documents", "roles"];
			break;
		case ManagementKind.Permissions:
			fields = ["assignee_type", "role", "identity", "resource", "access", "folder"];
			break;
		case ManagementKind.PortalPages:
			fields = ["authentication", "roles", "tags", "renderer", "xaml_content", "powershell_content"];
			break;
		case ManagementKind.PortalWidgets:
			fields = ["renderer", "xaml_content", "powershell_content"];
			break;
		case ManagementKind.Middleware:
			fields = ["type", "order", "timeout", "script_block"];
			break;
		default:
			throw AdminGrpc.Invalid("RequiredFields");
		}
		IEnumerable<string> source = fields;
		// Permissions return their list as it is, without "name" or "description".
		if (kind == ManagementKind.Permissions)
		{
			return source.ToHashSet(StringComparer.Ordinal);
		}
		// Only these kinds get "description" added, and every other kind listed above gets just
		// "name".
		bool hasDescription = kind switch
		{
			ManagementKind.Environments => true, 
			ManagementKind.Tags => true, 
			ManagementKind.Roles => true, 
			ManagementKind.Vaults => true, 
			ManagementKind.ApiDocumentation => true, 
			ManagementKind.ComputerGroups => true, 
			ManagementKind.PortalPages => true, 
			ManagementKind.PortalWidgets => true, 
			_ => false, 
		};
		// The hash set removes duplicates and gives fast membership checks for incoming field
		// names.
		return source.Concat(hasDescription ? new[] { "name", "description" } : new[] { "name" }).ToHashSet(StringComparer.Ordinal);
	}
}
