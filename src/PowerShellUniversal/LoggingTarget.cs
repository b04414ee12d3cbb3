/*
 * Models one logging target as a data-contract configuration entry with fixed member order and
 * serializer hints for New-PSULoggingTarget. Type, Level and Scope start with defaults, so a new
 * target is a file target at Information level and User scope. Url, Port, HostName,
 * ConnectionString, Path, Format and RetentionPeriod have no storage of their own: each reads and
 * writes an entry in the Properties dictionary and is excluded from database mapping. GetFilePath
 * builds on Path, and Equals compares the configurable settings while ignoring Id, ReadOnly and
 * the source module fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    [SerializerHint("New-PSULoggingTarget")]
    public class LoggingTarget : IConfigurationModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        [SerializerHint("Type")]
        public string Type { get; set; } = "File";
        /// <summary>
        /// The second hint argument matches the property's initializer.
        /// </summary>
        [DataMember(Order = 3)]
        [SerializerHint("Level", "Information")]
        public string Level { get; set; } = "Information";
        /// <summary>
        /// Backing store for the NotMapped properties below; starts empty rather than null so their
        /// getters and setters can use it right away.
        /// </summary>
        [DataMember(Order = 4)]
        [SerializerHint("Properties")]
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        [DataMember(Order = 5)]
        [SerializerHint("Feature")]
        public string Feature { get; set; }

        /// <summary>
        /// A target with no Feature matches every feature; otherwise the argument is compared with
        /// EqualsIgnoreCase. For example, Feature null gives true for "Apps", and Feature "Apps"
        /// gives true for "apps".
        /// </summary>
        public bool MatchesFeature(string feature)
        {
            return Feature == null || feature.EqualsIgnoreCase(Feature);
        }

        [DataMember(Order = 6)]
        [SerializerHint("Resource")]
        public string Resource { get; set; }

        [DataMember(Order = 7)]
        [SerializerHint("Scope", "User")]
        public string Scope { get; set; } = "User";

        [DataMember(Order = 8)]
        [SerializerHint("ScriptBlock", typeof(ScriptBlock))]
        public string ScriptBlock { get; set; }

        [DataMember(Order = 9)]
        [SerializerHint("Module")]
        public string Module { get; set; }

        [DataMember(Order = 10)]
        [SerializerHint("Command")]
        public string Command { get; set; }

        [DataMember(Order = 11)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 12)]
        public string SourceModule { get; set; }
        [DataMember(Order = 13)]
        public string SourceModuleBase { get; set; }


        /// <summary>
        /// Uses the key "Url", while several other wrappers use lower-case keys such as "port" and
        /// "path", so each key must be spelled exactly as these wrappers do.
        /// </summary>
        [NotMapped]
        public string Url
        {
            get
            {
                return Properties.GetValue("Url");
            }
            set
            {
                Properties.SetValue("Url", value);
            }
        }

        [NotMapped]
        public int Port
        {
            get
            {
                var port = 0;
                // If the "port" entry does not parse, TryParse sets port to 0, so a missing or
                // non-numeric entry reads as 0.
                int.TryParse(Properties.GetValue("port"), out port);
                return port;
            }
            set
            {
                // Stored as text, so a Port of 8080 becomes the string "8080" in Properties.
                Properties.SetValue("port", value.ToString());
            }
        }

        [NotMapped]
        public string HostName
        {
            get
            {
                return Properties.GetValue("hostName");
            }
            set
            {
                Properties.SetValue("hostName", value);
            }
        }

        [NotMapped]
        public string ConnectionString
        {
            get
            {
                return Properties.GetValue("ConnectionString");
            }
            set
            {
                Properties.SetValue("ConnectionString", value);
            }
        }

        [NotMapped]
        public string Path
        {
            get
            {
                return Properties.GetValue("path");
            }
            set
            {
                Properties.SetValue("path", value);
            }
        }

        [NotMapped]
        public string Format
        {
            get
            {
                return Properties.GetValue("format");
            }
            set
            {
                Properties.SetValue("format", value);
            }
        }

        [NotMapped]
        public int RetentionPeriod
        {
            get
            {
                var retentionPeriod = 0;
                // An entry that does not parse as an int gives the default of 30, so "abc" reads
                // as 30 and "7" reads as 7.
                if (!int.TryParse(Properties.GetValue("retentionPeriod"), out retentionPeriod))
                {
                    return 30;
                }
                return retentionPeriod;
            }
            set
            {
                Properties.SetValue("retentionPeriod", value.ToString());
            }
        }

        /// <summary>
        /// Resolved in order: an explicit non-empty Path wins; otherwise a DefaultPath entry of
        /// "User" (compared with EqualsIgnoreCase) gives
        /// commonApplicationData/PowerShellUniversal/Logs/User/log.txt; otherwise the result is
        /// commonApplicationData/PowerShellUniversal/UserLog.txt, for example
        /// C:\ProgramData\PowerShellUniversal\UserLog.txt on Windows when passed C:\ProgramData.
        /// </summary>
        public string GetFilePath(string commonApplicationData)
        {
            if (!string.IsNullOrEmpty(Path))
            {
                return Path;
            }

            if (Properties.GetValue("DefaultPath").EqualsIgnoreCase("User"))
            {
                return System.IO.Path.Combine(commonApplicationData, "PowerShellUniversal", "Logs", "User", "log.txt");
            }

            return System.IO.Path.Combine(commonApplicationData, "PowerShellUniversal", "UserLog.txt");
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a LoggingTarget, null included, becomes null here and compares
            // unequal.
            var target = obj as LoggingTarget;

            if (target == null)
            {
                return false;
            }

            // Compares the settings field by field and the Properties dictionaries with
            // DictionaryEquals; Id, ReadOnly, SourceModule and SourceModuleBase take no part, so
            // two targets that differ only in those are equal.
            return target.Type == Type
                && target.Level == Level
                && target.Feature == Feature
                && target.Resource == Resource
                && target.Scope == Scope
                && target.ScriptBlock == ScriptBlock
                && target.Module == Module
                && target.Command == Command
                && target.Properties.DictionaryEquals(Properties);
        }
    }
}
