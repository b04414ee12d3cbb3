/*
 * Per-user settings tree. IdentitySettings holds paging, list-view names, editor options, pinned
 * items, a menu layout and per-table column choices, and MenuLayout sorts menu keys into top,
 * grouped and hidden lists. None of these classes carry DataContract attributes.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class IdentitySettings
    {
        /// <summary>
        /// The only member with a non-default start value; the lists, the dictionary,
        /// EditorSettings and MenuLayout are null until assigned.
        /// </summary>
        public int PageSize { get; set; } = 20;
        public bool AppCodeByDefault { get; set; }
        public string SelectedChatAgent { get; set; }
        public string ScriptListView { get; set; }
        public string EndpointListView { get; set; }
        public string TestListView { get; set; }
        public string SchedulesListView { get; set; }
        public EditorSettings EditorSettings { get; set; }
        public bool HideModuleHomePageCard { get; set; }
        public bool HideLegacyAgentDeprecationWarning { get; set; }
        public bool ShowGetStarted { get; set; }
        public List<PinnedMenuItem> PinnedItems { get; set; }
        public MenuLayout MenuLayout { get; set; }
        /// <summary>
        /// Maps a string key to a string array; it is null until assigned, so readers need a null
        /// check before any lookup.
        /// </summary>
        public Dictionary<string, string[]> TableColumns { get; set; }
        public bool UseWasmAdminConsole { get; set; }
        public bool WasmAdminConsoleInvitationShown { get; set; }
    }

    public class MenuLayout
    {
        public List<string> Top { get; set; }
        public List<MenuGroup> Groups { get; set; }
        public List<string> Hidden { get; set; }
    }

    public class MenuGroup
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Holds the group's item keys and is null until assigned.
        /// </summary>
        public List<string> Items { get; set; }
    }

    public class PinnedMenuItem
    {
        public string Key { get; set; }
    }

    public class EditorSettings
    {
        public bool ShowLineNumbers { get; set; }
        public bool ShowWhitespace { get; set; }
        public bool DisableAnalyzer { get; set; }
        public bool Minimap { get; set; }
        public string Theme { get; set; }
    }
}
