/*
 * Data models for dashboards: their components, UI frameworks, pages, per-process runtime state,
 * designer grid layouts and live diagnostics. DataMember Order values fix the member order for
 * data-contract serialization. JsonProperty renames control JSON keys. SerializerHint attributes
 * pair a type or property with a name such as "New-UDPage" or "Name". DashboardFramework and
 * DashboardPage override equality so instances can be matched by name and version, or by id or by
 * name within a dashboard, and DashboardRuntime pushes runtime status onto a Dashboard through
 * ApplyTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal
{
	/// <summary>
	/// Describes a dashboard component. Name, Description, DisplayName, Icon and Module start as
	/// empty strings, while Path and Version start as null. Id is written first (Order 1) even
	/// though Name is declared above it.
	/// </summary>
	[DataContract]
    public class DashboardComponent : IModel
    {
        [SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; } = String.Empty;

        [DataMember(Order = 1)]
        public Int64 Id { get; set; }

        [DataMember(Order = 3)]
        public string Description { get; set; } = String.Empty;

        [DataMember(Order = 4)]
        public string DisplayName { get; set; } = String.Empty;

        [DataMember(Order = 5)]
        public string Icon { get; set; } = String.Empty;

        [DataMember(Order = 6)]
        public string Module { get; set; } = String.Empty;

        [DataMember(Order = 7)]
        public string Path { get; set; }

        [DataMember(Order = 8)]
        public string Version { get; set; }

        public DashboardComponent()
        {

        }

        public DashboardComponent(string name)
        {
            
        }
    }

    /// <summary>
    /// Resource and activity snapshot for a running dashboard; every collection starts as an empty
    /// list so callers can add to it without a null check.
    /// </summary>
    [DataContract]
    public class DashboardDiagnostics
    {
        [DataMember(Order = 1)]
        public long Memory { get; set; }

        [DataMember(Order = 2)]
        public IEnumerable<long> MemoryHistory { get; set; } = new List<long>();

        [DataMember(Order = 3)]
        public long Cpu { get; set; }

        [DataMember(Order = 4)]
        public List<Session> Sessions { get; set; } = new List<Session>();

        [DataMember(Order = 5)]
        public List<DashboardEndpoint> Endpoints { get; set; } = new List<DashboardEndpoint>();
    }

    /// <summary>
    /// One user session seen in diagnostics, with the endpoints it has used and the pages it has
    /// visited; both lists start empty.
    /// </summary>
    [DataContract]
    public class Session
    {
        [DataMember(Order = 1)]
        public string Id { get; set; }

        [DataMember(Order = 2)]
        public DateTime LastTouched { get; set; }

        [DataMember(Order = 3)]
        public string UserName { get; set; }

        [DataMember(Order = 4)]
        public List<DashboardEndpoint> Endpoints { get; set; } = new List<DashboardEndpoint>();

        [DataMember(Order = 5)]
        public List<string> Pages { get; set; } = new List<string>();
    }

    /// <summary>
    /// Per-endpoint diagnostic entry tying an endpoint id to the process and runspace it runs in
    /// and whether it is stopped at a breakpoint.
    /// </summary>
    [DataContract]
    public class DashboardEndpoint
    {
        [DataMember(Order = 1)]
        public string Id { get; set; }

        [DataMember(Order = 2)]
        public int AverageExecutionTime { get; set; }

        [DataMember(Order = 3)]
        public int ProcessId { get; set; }

        [DataMember(Order = 4)]
        public int RunspaceId { get; set; }

        [DataMember(Order = 5)]
        public bool InBreakpoint { get; set; }
    }

    /// <summary>
    /// A UI framework identified by name and version; equality, hashing and ToString all work on
    /// that pair. Template, snippet and page-template lists start empty.
    /// </summary>
    [SerializerHint("New-PSUDashboardFramework")]
	[DataContract]
    public class DashboardFramework : IModel
    {
        [DataMember(Order = 1)]
        public Int64 Id { get; set; }

        [SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; } = String.Empty;

        [SerializerHint("Path")]
        [DataMember(Order = 3)]
        public string Path { get; set; } = String.Empty;

        [SerializerHint("Version")]
        [DataMember(Order = 4)]
        public string Version { get; set; } = String.Empty;

        [DataMember(Order = 5)]
        public bool Latest { get; set; } = false;
        [DataMember(Order = 6)]
        public List<string> Templates { get; set; } = new List<string>();
        [DataMember(Order = 7)]
        public List<string> Snippets { get; set; } = new List<string>();
        [DataMember(Order = 8)]
        public List<string> PageTemplates { get; set; } = new List<string>();

        /// <summary>
        /// Parses "name:version" by taking the first and last colon-separated parts: "Charts:1.2.0"
        /// gives Name "Charts" and Version "1.2.0". With no colon, both take the whole string, so
        /// "Charts" gives Name and Version "Charts". A null argument throws.
        /// </summary>
        public DashboardFramework(string nameVersion)
        {
            Name = nameVersion.Split(':').First();
            Version = nameVersion.Split(':').Last();
        }

        public DashboardFramework() { }

        /// <summary>
        /// Any object that is not a DashboardFramework, including null, is unequal; otherwise Name
        /// and Version must both match using ordinal, case-insensitive comparison, so
        /// "Charts:1.2.0" equals "charts:1.2.0".
        /// </summary>
        public override bool Equals(object obj)
        {
            var otherFramework = obj as DashboardFramework;

            if (null == otherFramework)
            {
                return false;
            }

            return otherFramework.Name.Equals(Name, System.StringComparison.OrdinalIgnoreCase) && otherFramework.Version.Equals(Version, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals so that frameworks which compare equal
        /// also hash equally. The sum wraps silently in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name) + StringComparer.OrdinalIgnoreCase.GetHashCode(Version);
        }

        /// <summary>
        /// Produces the same "name:version" form the string constructor parses, so the pair
        /// round-trips when Name contains no colon.
        /// </summary>
        public override string ToString()
        {
            return Name + ":" + Version;
        }
    }

    /// <summary>
    /// A dashboard page, including its layout, header, navigation, icon and script-block content.
    /// </summary>
    [SerializerHint("New-UDPage")]
    [DataContract]
    public class DashboardPage : IModel
    {
        public DashboardPage() { }

        public DashboardPage(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Goes out in JSON as "modelId"; it has no DataMember, so data-contract serialization
        /// leaves it out.
        /// </summary>
        [JsonProperty(PropertyName = "modelId")]
        public long Id { get; set; }

		[SerializerHint("Url")]
        [DataMember(Order = 1)]
        public string Url { get; set; }
		
		[SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; }
		
		[SerializerHint("Role")]
        [DataMember(Order = 3)]
        public IList<string> Role { get; set; }

		/// <summary>
		/// View over Role typed as a sequence. The getter returns the stored list itself, while the
		/// setter copies the sequence into a new list; null clears Role.
		/// </summary>
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> Roles { 
			get { 
				return Role;
			} 
			set {
                Role = value == null ? null : new List<string>(value);
			}
		}
		
		[SerializerHint("Content")]
        [DataMember(Order = 4)]
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public UniversalDashboard.Models.Endpoint Content { get; set; }
		/// <summary>
		/// String facade over Content: reading yields the script text of the endpoint, or null when
		/// there is none; writing wraps the text in a new Endpoint, and null clears Content.
		/// </summary>
		public string PageContent {
			get { return Content?.ScriptBlock?.ToString(); }
			set { 
                Content = value == null ? null : new UniversalDashboard.Models.Endpoint(value);
			}
		}
		
		[SerializerHint("Description")]
        [DataMember(Order = 5)]
        public string Description { get; set; }
		
		[SerializerHint("DefaultHomePage", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 6)]
        public bool DefaultHomePage { get; set; }
		
		[SerializerHint("Title")]
        [DataMember(Order = 7)]
        public string Title { get; set; }
		
		[SerializerHint("Blank", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 8)]
        public bool Blank { get; set; }
		
		[SerializerHint("OnLoading", typeof(System.Management.Automation.ScriptBlock))]
        [DataMember(Order = 9)]
        public string Loading { get; set; }

		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public object OnLoading { get; set; }
		
		[SerializerHint("NavigationLayout")]
        [DataMember(Order = 10)]
        public string NavLayout { get; set; }
		
		/// <summary>
		/// Written to JSON as "navigation"; it has no DataMember, so data-contract serialization
		/// skips it.
		/// </summary>
		[SerializerHint("Navigation")]
		[JsonProperty(PropertyName = "navigation")]
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Collections.Hashtable[] Navigation {get;set;}

		[SerializerHint("Logo")]
        [DataMember(Order = 12)]
        public string Logo {get;set;}
		
		[SerializerHint("LoadNavigation")]
        [DataMember(Order = 13)]
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public UniversalDashboard.Models.Endpoint LoadNavigation { get; set; }
		
		[SerializerHint("HeaderPosition")]
        [DataMember(Order = 14)]
        public string HeaderPosition {get;set;}
		
		[SerializerHint("HeaderColor")]
        [DataMember(Order = 15)]
        public string HeaderColor {get;set;}

		[SerializerHint("HeaderBackgroundColor")]
        [DataMember(Order = 16)]
        public string HeaderBackgroundColor {get;set;}

		[SerializerHint("HeaderContent")]
        [DataMember(Order = 17)]
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public UniversalDashboard.Models.Endpoint HeaderContent { get; set; }
		
		[SerializerHint("HideUserName", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 19)]
        public bool HideUserName {get;set;}
		
		[SerializerHint("Icon", null, SerializationType.UDIcon)]
        [JsonProperty(PropertyName = "icon")]
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Collections.Hashtable Icon {get;set;}
		/// <summary>
		/// String facade over the Icon hashtable. Reading returns the "icon" entry. Setting null
		/// drops the whole table, including any other keys. Setting a name creates the table if
		/// needed and writes only "type" and "icon", keeping other entries. For example, IconName =
		/// "home" on a null Icon gives {type: "icon", icon: "home"}.
		/// </summary>
		public string IconName {
			get { 
				return Icon?["icon"]?.ToString();
			}
			set { 
                if (null == value)
				{
					Icon = null;
				}
				else 
				{
					if (null == Icon) { Icon = new System.Collections.Hashtable();}
					Icon["type"] = "icon";
					Icon["icon"] = value;
				}
			}
		}

		[SerializerHint("HideNavigation", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 21)]
        public bool HideNavigation {get;set;}
	
		[SerializerHint("LoadTitle")]
        [DataMember(Order = 22)]
		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public UniversalDashboard.Models.Endpoint LoadTitle { get; set; }

        /// <summary>
        /// Written to JSON under "Id"; the numeric Id is renamed to "modelId", so the two do not
        /// clash.
        /// </summary>
        [JsonProperty("Id")]
        [DataMember(Order = 23)]
        public string ComponentId { get; set; }

        /// <summary>
        /// JSON key "dashboardId". Equals uses it to tell apart same-named pages in different
        /// dashboards.
        /// </summary>
        [JsonProperty("dashboardId")]
        public Int64 DashboardId { get; set; }

        [SerializerHint("Static", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 24)]
        public bool Static { get; set; }

        [SerializerHint("BackgroundImage")]
        [DataMember(Order = 25)]
        public string BackgroundImage { get; set; }

        [SerializerHint("BackgroundRepeat", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 26)]
        public bool BackgroundRepeat { get; set; }

        [DataMember(Order = 27)]
        public string FileName { get; set; }

        [DataMember(Order = 28)]
        public string Template { get; set; }

		[System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Collections.Hashtable LogoComponent { get; set; }

        [SerializerHint("AutoInclude", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 29)]
        public bool AutoInclude { get; set; }

        [DataMember(Order = 30)]
        public string Definition { get; set; }

        /// <summary>
        /// A matching non-zero Id is enough: pages with Id 5 named "Home" and "Admin" are equal.
        /// Otherwise the names must match via EqualsIgnoreCase and DashboardId must be the same, so
        /// an unsaved "home" in dashboard 2 equals "Home" in dashboard 2. Id 0 never matches by id
        /// alone. Non-pages and null are unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var otherObject = obj as DashboardPage;

            if(null != otherObject)
            {
                if(Id != 0 && otherObject.Id == Id)
                {
                    return true;
                }

                return otherObject.Name.EqualsIgnoreCase(Name) && otherObject?.DashboardId == DashboardId;
            }

            return false;
        }

        /// <summary>
        /// With a constant hash, hashed collections of pages put every entry in one bucket and
        /// decide membership through Equals alone.
        /// </summary>
        public override int GetHashCode()
        {
            // Equal pages may differ in Name, Id or DashboardId, so all pages share one hash.
            return 0;
        }

        /// <summary>
        /// Returns Name as it is, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Process state of one dashboard on one computer, keyed by DashboardId and ComputerId.
    /// </summary>
    public class DashboardRuntime : IModel
    {
        public long Id { get; set; }
        
        public long DashboardId { get; set; }
        
        public long ComputerId { get; set; }
        
        public DashboardStatus Status { get; set; }
        
        public int ProcessId { get; set; }
        
        public string ProcessName { get; set; }
        
        public DateTime? StartTime { get; set; }
        
        public DateTime? DeployTime { get; set; }
        
        public bool Deployed { get; set; }

        /// <summary>
        /// Copies status, process id and name, start and deploy times, and the deployed flag onto
        /// the dashboard. The identifying Id, DashboardId and ComputerId are not copied.
        /// </summary>
        public void ApplyTo(Dashboard dashboard)
        {
            dashboard.Status = Status;
            dashboard.ProcessId = ProcessId;
            dashboard.ProcessName = ProcessName;
            dashboard.StartTime = StartTime;
            dashboard.DeployTime = DeployTime;
            dashboard.Deployed = Deployed;
        }
    }

    /// <summary>
    /// Designer payload pairing the placed components with their responsive layouts; both are
    /// public fields, not properties.
    /// </summary>
    public class DesignerApp
    {
        public List<DesignerComponent> Components = new List<DesignerComponent>();

        public DesignerPageLayout Layouts;
    }

    /// <summary>
    /// Grid layouts per screen size, written to JSON under the breakpoint keys lg, md, sm, xs and
    /// xxs. Each list starts empty.
    /// </summary>
    [DataContract]
    [SerializerHint("New-UDPageLayout")]
    public class DesignerPageLayout
    {
        [JsonProperty(PropertyName = "lg")]
        [SerializerHint("Large")]
        [DataMember(Order = 1)]
        public List<DesignerItemLayout> Large { get; set; } = new List<DesignerItemLayout>();
        
        [JsonProperty(PropertyName = "md")]
        [SerializerHint("Medium")]
        [DataMember(Order = 2)]
        public List<DesignerItemLayout> Medium { get; set; } = new List<DesignerItemLayout>();
        
        [JsonProperty(PropertyName = "sm")]
        [SerializerHint("Small")]
        [DataMember(Order = 3)]
        public List<DesignerItemLayout> Small { get; set; } = new List<DesignerItemLayout>();
        
        [JsonProperty(PropertyName = "xs")]
        [SerializerHint("ExtraSmall")]
        [DataMember(Order = 4)]
        public List<DesignerItemLayout> ExtraSmall { get; set; } = new List<DesignerItemLayout>();

        [JsonProperty(PropertyName = "xxs")]
        [SerializerHint("ExtraExtraSmall")]
        [DataMember(Order = 5)]
        public List<DesignerItemLayout> ExtraExtraSmall { get; set; } = new List<DesignerItemLayout>();
    }

    /// <summary>
    /// Position and size of one item in a designer grid, written to JSON under the single-letter
    /// keys i, x, y, w and h in declaration order.
    /// </summary>
    [DataContract]
    [SerializerHint("New-UDItemLayout")]
    public class DesignerItemLayout
    {
        [JsonProperty(PropertyName = "i")]
        [SerializerHint("Id")]
        [DataMember(Order = 1)]
        public string Id { get; set; }
        
        [JsonProperty(PropertyName = "x")]
        [SerializerHint("Row")]
        [DataMember(Order = 2)]
        public int Row { get; set; }
        
        [JsonProperty(PropertyName = "y")]
        [SerializerHint("Column")]
        [DataMember(Order = 3)]
        public int Column { get; set; }
        
        [JsonProperty(PropertyName = "w")]
        [SerializerHint("RowSpan")]
        [DataMember(Order = 4)]
        public int RowSpan { get; set; }
        
        [JsonProperty(PropertyName = "h")]
        [SerializerHint("ColumnSpan")]
        [DataMember(Order = 5)]
        public int ColumnSpan { get; set; }
    }

    /// <summary>
    /// A component placed in the designer: its type name, its props object and named parameters;
    /// Parameters starts empty.
    /// </summary>
    public class DesignerComponent
    {
        public string Type { get; set; }
        
        public object Props { get; set; }
        
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Request data naming an endpoint together with the session and page it belongs to, its
    /// content and a list of key/value variables.
    /// </summary>
    [DataContract]
    public class RegisterEndpoint
    {
        public string EndpointId { get; set; }
        public string SessionId { get; set; }
        public string PageId { get; set; }
        public string Content { get; set; }
        public List<KeyValue> Variables { get; set; }
    }

    /// <summary>
    /// Carries the principal whose session timed out, together with the dashboard it belonged to.
    /// </summary>
    [DataContract]
    public class SessionTimedOut
    {        
        [DataMember(Order = 1)]
        public PowerShellUniversal.Security.ClaimsPrincipal ClaimsPrincipal { get; set; }
        
        [DataMember(Order = 2)]
        public Dashboard Dashboard { get; set; }
    }

    /// <summary>
    /// Dashboard definition hinted for "New-UDDashboard". Content is stored as a string but hinted
    /// as a ScriptBlock, so the string is the script text.
    /// </summary>
    [SerializerHint("New-UDDashboard")]
    public class UDDashboard : IModel
    {
        public long Id { get; set; }
		
		[SerializerHint("Title")]
        public string Title { get; set; }
		public UDTheme Theme { get; set; }
		
		[SerializerHint("Content", typeof(System.Management.Automation.ScriptBlock))]
        public string Content { get; set; }
    }

    public class UDTheme
    {
    }
}
