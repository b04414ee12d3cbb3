/*
 * A plain record of the current user: mode, username, role names, whether a built-in role applies,
 * and two Git sync mode flags.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class UserInfo
    {
        public string Mode { get; set; }
        public string Username { get; set; }
        public bool OneWayGitSync { get; set; }
        public bool ManualGitMode { get; set; }
        public IEnumerable<string> Roles { get; set; }
        public bool BuiltInRole { get; set; }
    }
}
