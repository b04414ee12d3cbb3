/*
 * Turns its parameters into a DashboardPage and writes it to the pipeline once per ProcessRecord
 * call. Before building the page, it fills in a URL and name when they are missing. Outside
 * configuration mode, it also registers the content, navigation, header and title endpoints under
 * ids derived from Id, and appends Administrator to their role lists. The Icon parameter is
 * normalized into a hashtable. The OnLoading script block is kept as text and, outside
 * configuration mode, also as the result of invoking it.
 */
using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using UniversalDashboard.Models;
using Endpoint = UniversalDashboard.Models.Endpoint;

namespace UniversalAutomation 
{
    [Cmdlet(VerbsCommon.New, "UDPage", DefaultParameterSetName = "Simple")]
    public class NewDashboardPageCommand : PSCmdlet
    {
        /// <summary>
        /// A fresh GUID per cmdlet instance gives each page a distinct component id unless -Id
        /// overrides it; the endpoint registration ids below are built from it.
        /// </summary>
        public NewDashboardPageCommand()
        {
            Id = Guid.NewGuid().ToString();
        }

        [Parameter]
        public string Id { get; set; }

        [Parameter]
        public string? Name { get; set; }

        [Parameter]
        public string? Url { get; set; }
        
        [Parameter]
        public string? Description { get; set; }

        [Parameter]
        public string[]? Role { get; set; }

        [Parameter(Mandatory = true)]
        public Endpoint Content { get; set; }

        [Parameter(Position = 3)]
        public SwitchParameter DefaultHomePage { get; set; }

        [Parameter(Position = 4)]
        public string? Title { get; set; }

        [Parameter(ParameterSetName = "Advanced")]
        public SwitchParameter Blank { get; set; }

        [Parameter]
        public ScriptBlock? OnLoading { get; set; }

        [Parameter(ParameterSetName = "Simple")]
        [Parameter(ParameterSetName = "DynamicNav")]
        [ValidateSet("Temporary", "Permanent")]
        public string? NavigationLayout { get; set; }
        
        [Parameter(ParameterSetName = "Simple")]
        public Hashtable[]? Navigation { get; set; }

        [Parameter(ParameterSetName = "Simple")]
        [Parameter(ParameterSetName = "DynamicNav")]
        public string? Logo { get; set; }


        [Parameter(ParameterSetName = "DynamicNav")]
        public Endpoint? LoadNavigation { get; set; }

        [Parameter]
        [ValidateSet("absolute", "fixed", "relative", "static", "sticky")]
        public string? HeaderPosition { get; set; }

        [Parameter]
        public DashboardColor? HeaderColor { get; set; }

        [Parameter]
        public DashboardColor? HeaderBackgroundColor { get; set; }

        [Parameter(ParameterSetName = "Simple")]
        [Parameter(ParameterSetName = "DynamicNav")]
        public Endpoint? HeaderContent { get; set; }

        [Parameter]
        public SwitchParameter HideUserName { get; set; }

        [Parameter]
        public SwitchParameter HideNavigation { get; set; }

        [Parameter]
        public object? Icon { get; set; }

        [Parameter(ParameterSetName = "Simple")]
        [Parameter(ParameterSetName = "DynamicNav")]
        public Endpoint? LoadTitle { get; set; }

        [Parameter]
        public SwitchParameter Static { get; set; }

        [Parameter]
        public SwitchParameter Generated { get; set; }

        [Parameter]
        public DesignerPageLayout? Layout { get; set; } 

        [Parameter(ParameterSetName = "Simple")]
        [Parameter(ParameterSetName = "DynamicNav")]
        public string BackgroundImage { get; set; }

        [Parameter]
        public SwitchParameter BackgroundRepeat { get; set; }

        [Parameter(ParameterSetName = "Simple")]
        [Parameter(ParameterSetName = "DynamicNav")]
        public Hashtable LogoComponent { get; set; }

        [Parameter]
        public SwitchParameter AutoInclude { get; set; }

        /// <summary>
        /// True when the PSUConfiguration variable resolves to any non-null value; it switches off
        /// endpoint registration, Administrator role injection and OnLoading invocation.
        /// </summary>
        public bool Configuration => GetVariableValue("PSUConfiguration") != null;

        protected override void ProcessRecord()
        {
            // Adds a missing leading slash, so "home" becomes "/home".
            if (!string.IsNullOrEmpty(Url) && !Url.StartsWith("/"))
            {
                Url = "/" + Url;
            }

            // Derives a URL from Name only when none was given, so "My Page #1" becomes
            // "/My-Page-_1". This runs before the random-name step, so a page with neither Name
            // nor Url keeps an empty Url, and an empty Name yields "/".
            if(string.IsNullOrEmpty(Url) && Name != null)
            {
                Url = "/" + Name.Replace(' ', '-').Replace('#', '_').Replace('%', '-').Replace('\'', '-');
            }

            if(string.IsNullOrEmpty(Name))
            {
                // Next(1, 10000) returns 1 through 9999 and the "0000" format pads it, so 42 gives
                // "UnnamedPage0042".
                Random r = new Random();
                string format = "0000";
                var num = (r.Next(1, 10000)).ToString(format);
                Name = "UnnamedPage" + num;
            }

            var roles = Role;
            // The Administrator check is ordinal and case-sensitive, so ["Operator"] becomes
            // ["Operator", "Administrator"] and ["administrator"] also gains "Administrator". Role
            // itself is untouched; only roles is used afterwards, and it stays null when Role is
            // null.
            if (!Configuration && Role != null && !Role.Contains("Administrator", StringComparer.Ordinal))
            {
                roles = Role.Append("Administrator").ToArray();
            }

            if (!Configuration)
            {
                // Content is registered under the bare Id, carrying the page name in the hashtable
                // and the Static switch.
                Content.Register(Id, roles, this, new Hashtable { { "UDPage", Name } }, false, null, Static);

                // The optional endpoints use the prefixed ids "nav", "headerContent" and "title"
                // plus Id, so each is distinct from Content's Id and from the others.
                if (LoadNavigation != null)
                {
                    LoadNavigation.Register("nav" + Id, roles, this);
                }

                if (HeaderContent != null)
                {
                    HeaderContent.Register("headerContent" + Id, roles, this);
                }

                if (LoadTitle != null)
                {
                    LoadTitle.Register("title" + Id, roles, this);
                }

                // After registration, each non-null endpoint with at least one non-empty role
                // gains Administrator if it lacks it (ordinal match). An endpoint whose Role is
                // null or holds only empty strings is left unchanged.
                foreach (var endpoint in (Endpoint?[])new[] { Content, LoadNavigation, HeaderContent, LoadTitle })
                {
                    if (endpoint != null)
                    {
                        if (endpoint.Role?.Any(role => !string.IsNullOrEmpty(role)) == true && !endpoint.Role.Contains("Administrator", StringComparer.Ordinal))
                        {
                            endpoint.Role = endpoint.Role.Append("Administrator").ToArray();
                        }
                    }
                }
            }

            Hashtable? iconObject = null;

            // A string icon becomes a hashtable with that name under "icon", type "icon" and a new
            // GUID id.
            if (Icon is string iconName)
            {
                iconObject = new Hashtable
                {
                    { "icon", Icon },
                    { "type", "icon" },
                    { "id", Guid.NewGuid().ToString() }
                };
            }
            else if (Icon is Hashtable ht)
            {
                // The caller's hashtable is modified in place, not copied. "name" overwrites
                // "icon", and id and type are filled only when absent, so @{ name = 'home' } gains
                // icon = 'home', type = 'icon' and a new id.
                iconObject = ht;

                if (iconObject["name"] != null)
                {
                    iconObject["icon"] = iconObject["name"];
                }

                if (iconObject["id"] == null)
                {
                    iconObject["id"] = Guid.NewGuid().ToString();
                }

                if (iconObject["type"] == null)
                {
                    iconObject["type"] = "icon";
                }
            }
            else if (Icon != null)
            {
                // Any other non-null Icon type is rejected, while a null Icon leaves the page with
                // no icon.
                throw new Exception("Unknown icon type.");
            }

            // NavigationLayout and HeaderPosition are lowercased, colors are reduced to their
            // HtmlColor strings, and FileName records the script that invoked the cmdlet.
            var dashboardPage = new DashboardPage
                                    {
                                        Name = Name,
                                        Url = Url,
                                        ComponentId = Id,
                                        DefaultHomePage = DefaultHomePage.IsPresent,
                                        Title = Title,
                                        Blank = Blank.IsPresent,
                                        Loading = OnLoading?.ToString(),
                                        Content = Content,
                                        NavLayout = NavigationLayout?.ToLower(),
                                        Navigation = Navigation,
                                        Role = roles,
                                        Logo = Logo,
                                        LoadNavigation = LoadNavigation,
                                        HeaderPosition = HeaderPosition?.ToLower(),
                                        HeaderColor = HeaderColor?.HtmlColor,
                                        HeaderBackgroundColor = HeaderBackgroundColor?.HtmlColor,
                                        HeaderContent = HeaderContent,
                                        HideUserName = HideUserName.IsPresent,
                                        Icon = iconObject,
                                        HideNavigation = HideNavigation.IsPresent,
                                        LoadTitle = LoadTitle,
                                        Static = Static,
                                        Description = Description,
                                        BackgroundImage = BackgroundImage,
                                        BackgroundRepeat = BackgroundRepeat.IsPresent,
                                        FileName = MyInvocation.ScriptName,
                                        LogoComponent = LogoComponent,
                                        AutoInclude = AutoInclude
                                    };

            if (!Configuration)
            {
                // Loading always holds the script text, while OnLoading additionally receives the
                // objects the script block returns when run here.
                dashboardPage.OnLoading = OnLoading?.Invoke();
            }


            WriteObject(dashboardPage);
        }
    }
}
