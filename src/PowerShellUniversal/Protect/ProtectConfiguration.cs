/*
 * Models a protection configuration that XmlSerializer handles under the XML type name
 * Configuration. It holds rules, named actions that carry name/value settings, and a built-in
 * section with an enabled flag, action references and disabled condition names. Every collection
 * starts empty, so a new instance has no null lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PowerShellUniversal.Protect
{
    [XmlType("Configuration")]
    public class ProtectConfiguration : IModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string License { get; set; }
        public long Id { get; set; }
        public List<Rule> Rules { get; set; } = new List<Rule>();
        public List<Action> Actions { get; set; } = new List<Action>();
        public BuiltIn BuiltIn { get; set; } = new BuiltIn();
    }

    public class BuiltIn
    {
        public bool Enabled { get; set; }
        public List<ActionRef> Actions { get; set; } = new List<ActionRef>();
        /// <summary>
        /// Starts as an empty array rather than null, so code can enumerate it without a null
        /// check.
        /// </summary>
        public string[] DisabledConditions { get; set; } = new string[0];
    }

    public class ActionRef
    {
        public string Name { get; set; }
    }


    public class Action
    {
        public string Name { get; set; }
        public string Type { get; set; }

        public string GetSetting(string name)
        {
            // Compares names without regard to case and returns the first match's value, or null
            // when nothing matches; for example, GetSetting("url") finds a setting named "URL".
            return Settings.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        public List<Setting> Settings { get; set; } = new List<Setting>();
    }

    public class Setting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
