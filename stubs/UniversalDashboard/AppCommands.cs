// Stand-in for the app framework's cmdlets that build the app hashtable an app script returns (the framework's module
// is not in the tree nor on any registry). New-UDApp gives the hashtable with the title, the framework and the pages;
// New-UDPage registers its content script block as an endpoint of the app (run for each page request); New-UDTypography
// and New-UDHtml are the components a page's content returns. Components are plain hashtables with a "type".
using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace UniversalDashboard.Commands
{
    public static class AppCommands
    {
        /// <summary>
        /// Makes the cmdlets available in the runspaces of an app's pool.
        /// </summary>
        public static void AddTo(InitialSessionState initialSessionState)
        {
            foreach (var type in new[] { typeof(NewUDAppCommand), typeof(NewUDPageCommand), typeof(NewUDTypographyCommand), typeof(NewUDHtmlCommand) })
            {
                var cmdlet = (CmdletAttribute)Attribute.GetCustomAttribute(type, typeof(CmdletAttribute));
                var name = cmdlet.VerbName + "-" + cmdlet.NounName;
                if (initialSessionState.Commands[name].Count == 0)
                {
                    initialSessionState.Commands.Add(new SessionStateCmdletEntry(name, type, null));
                }
            }
        }
    }

    [Cmdlet(VerbsCommon.New, "UDApp")]
    [Alias("New-UDDashboard")]
    public class NewUDAppCommand : PSCmdlet
    {
        [Parameter]
        public string Title { get; set; }

        [Parameter]
        public Hashtable[] Pages { get; set; }

        /// <summary>
        /// An app of one page.
        /// </summary>
        [Parameter]
        public ScriptBlock Content { get; set; }

        protected override void EndProcessing()
        {
            var pages = Pages ?? (Content == null ? Array.Empty<Hashtable>() : new[] { NewUDPageCommand.Create(this, "Home", "/", Content) });
            WriteObject(new Hashtable
            {
                ["type"] = "app",
                ["title"] = Title,
                ["Framework"] = "UniversalDashboard",
                ["pages"] = pages
            });
        }
    }

    [Cmdlet(VerbsCommon.New, "UDPage")]
    public class NewUDPageCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Name { get; set; }

        [Parameter]
        public string Url { get; set; }

        [Parameter(Mandatory = true, Position = 1)]
        public ScriptBlock Content { get; set; }

        protected override void EndProcessing()
        {
            WriteObject(Create(this, Name, Url, Content));
        }

        /// <summary>
        /// The page's content runs as an endpoint of the app whose id the page carries.
        /// </summary>
        internal static Hashtable Create(PSCmdlet cmdlet, string name, string url, ScriptBlock content)
        {
            var id = Guid.NewGuid().ToString();
            new UniversalDashboard.Models.Endpoint(content).Register(id, cmdlet);
            return new Hashtable
            {
                ["type"] = "page",
                ["id"] = id,
                ["name"] = name,
                ["url"] = string.IsNullOrEmpty(url) ? "/" + Uri.EscapeDataString(name) : (url.StartsWith("/") ? url : "/" + url),
                ["content"] = id
            };
        }
    }

    [Cmdlet(VerbsCommon.New, "UDTypography")]
    public class NewUDTypographyCommand : PSCmdlet
    {
        [Parameter(Position = 0)]
        public string Text { get; set; }

        [Parameter]
        public string Variant { get; set; } = "body1";

        [Parameter]
        public string Id { get; set; } = Guid.NewGuid().ToString();

        protected override void EndProcessing()
        {
            WriteObject(new Hashtable { ["type"] = "mu-typography", ["id"] = Id, ["text"] = Text, ["variant"] = Variant });
        }
    }

    [Cmdlet(VerbsCommon.New, "UDHtml")]
    public class NewUDHtmlCommand : PSCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Markup { get; set; }

        protected override void EndProcessing()
        {
            WriteObject(new Hashtable { ["type"] = "rawHtml", ["id"] = Guid.NewGuid().ToString(), ["markup"] = Markup });
        }
    }
}
