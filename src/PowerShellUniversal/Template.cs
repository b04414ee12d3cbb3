/*
 * Describes a template's metadata, variables, files and included features. Files and Downloads are
 * marked JsonIgnore, so Newtonsoft JSON serialization neither writes nor reads them.
 */
using System;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    public class Template
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string ProjectUri { get; set; }
        public string PowerShellUniversalVersion { get; set; }
        public bool RequiresLicense { get; set; }
        public Variable[] Variables { get; set; }

        [JsonIgnore]
        public string[] Files { get; set; }
        public TemplateFeature Features { get; set; }

        [JsonIgnore]
        public long Downloads { get; set; }
        public string Readme { get; set; } 
        
    }
    /// <summary>
    /// Each feature is a distinct power of two, so features combine bitwise; for example, Api |
    /// Script is 10, and None (0) means no features.
    /// </summary>
    [Flags]
    public enum TemplateFeature
    {
        None = 0,
        AccessControl = 1,
        Api = 2,
        RateLimit = 4,
        Script = 8,
        Trigger = 16,
        Terminal = 32,
        Environment = 64,
        Dashboard = 128,
        Page = 256,
        Variable = 512,
        PublishedFolder = 1024,
        Module = 2048,
        Schedule = 4096,
        LoginPage = 8192,
        Tag = 16384,
        Role = 32768,
        Authentication = 65536,
        Setting = 131072
    }
}
